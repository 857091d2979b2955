/*
 * Defines bit flags for a user's status, which the native OpenChannel call fills in.
 */
using System;

namespace CalvaLin
{
    [Flags]
    public enum UserStatusEnum
    {
        USER_OK = 0x01,
        USER_LOCKED_OUT = 0x02,
        USER_DELETED = 0x04,
        USER_SUSPENDED = 0x08,
        USER_RESTRICTED_IP = 0x10,
        USER_AUTHENTICATED = 0x20,
        USER_STRICT_AUTHENTICATED = 0x40,
        USER_AUTHORIZED_BACKUP = 0x80,
        USER_AUTHORIZED_RESTORE = 0x100,
        USER_STATUS_ALREADY_LINKED = 0x200,
        /// <summary>
        /// Zero means no flag is set, so HasFlag(USER_UNKNOWN_STATUS) is always true.
        /// </summary>
        USER_UNKNOWN_STATUS = 0x00,
    }
}
