/*
 * Shared definitions for the menu program: a struct holding a 64-bit value as two 32-bit halves, a
 * counted string with a buffer pointer, a set of access-right bit masks, and string constants for
 * file names, marker names, yes/true spellings and menu captions. Every member is a field or a
 * compile-time constant, so nothing here runs on its own.
 */
using System;
using Microsoft.Win32;

namespace KMenu
{
    /// <summary>
    /// Holds a 64-bit value split into two unsigned 32-bit halves, with LowPart declared first; the
    /// field order matters if the struct is marshalled.
    /// </summary>
    public struct Luid
    {
        public uint LowPart;
        public uint HighPart;
    }

    /// <summary>
    /// Length and MaximumLength are 16-bit counts kept separately from the data. The struct stores
    /// only the pointer, so whatever allocated the buffer must keep it alive and free it.
    /// </summary>
    public struct LsaUnicodeString
    {
        public UInt16 Length;
        public UInt16 MaximumLength;
        public IntPtr buffer;
    }

    /// <summary>
    /// Bit masks meant to be combined with bitwise OR; the composite members below are built that
    /// way at compile time.
    /// </summary>
    public struct AccessFlags
    {
        public const UInt32 Delete = 0x00010000;
        public const UInt32 ReadControl = 0x00020000;
        public const UInt32 Synchronize = 0x00100000;
        public const UInt32 WriteDac = 0x00040000;
        public const UInt32 WriteOwner = 0x00080000;

        /// <summary>
        /// All three standard-rights aliases resolve to the same ReadControl bit, 0x00020000.
        /// </summary>
        public const UInt32 StandardRightsExecute = ReadControl;
        public const UInt32 StandardRightsRead = ReadControl;
        public const UInt32 StandardRightsWrite = ReadControl;
        public const UInt32 StandardRightsRequired = 0x000F0000;
        public const UInt32 StandardRightsALL = 0x001F0000;

        public const UInt32 ProcessCreateProcess = 0x0080;        
        public const UInt32 ProcessCreateThread = 0x0002;
        public const UInt32 ProcessDupHandle = 0x0040;        
        public const UInt32 ProcessQueryInformation = 0x0400;
        public const UInt32 ProcessQueryLimitedInformation = 0x1000;
        public const UInt32 ProcessSetInformation = 0x0200;
        public const UInt32 ProcessSetQuota = 0x0100;
        public const UInt32 ProcessSuspendResume = 0x0800;
        public const UInt32 ProcessTermintate = 0x0001;
        public const UInt32 ProcessVmOperation = 0x0008;
        public const UInt32 ProcessVmRead = 0x0010;
        public const UInt32 ProcessVmWrite = 0x0020;
        /// <summary>
        /// ProcessAll is a literal rather than an OR of the process bits above; it equals
        /// StandardRightsALL 0x001F0000 OR 0x00000FFF.
        /// </summary>
        public const UInt32 ProcessAll = 0x001F0FFF;

        public const UInt32 TokenAssignPrimary      = 0x00000001;
        public const UInt32 TokenDuplicate          = 0x00000002;
        public const UInt32 TokenImpersonate        = 0x00000004;
        public const UInt32 TokenQuery              = 0x00000008;
        public const UInt32 TokenQuerySource        = 0x00000010;
        public const UInt32 TokenAdjustPrivileges   = 0x00000020;
        public const UInt32 TokenAdjustGroups       = 0x00000040;
        public const UInt32 TokenAdjustDefault      = 0x00000080;
        public const UInt32 TokenAdjustSessionId    = 0x00000100;       
        /// <summary>
        /// Example: TokenRead = 0x00020000 | 0x00000008 = 0x00020008.
        /// </summary>
        public const UInt32 TokenRead = (StandardRightsRead | TokenQuery);
        public const UInt32 TokenWrite = (StandardRightsWrite | TokenAdjustPrivileges | TokenAdjustGroups | TokenAdjustDefault);
        public const UInt32 TokenExecute = (StandardRightsExecute);
        public const UInt32 TokenTrustConstraintMask =(StandardRightsRead | TokenQuery | TokenQuerySource);
        /// <summary>
        /// Combines the required rights 0x000F0000 with the eight token bits from 0x01 to 0x80,
        /// giving 0x000F00FF; TokenAdjustSessionId (0x100) is not included.
        /// </summary>
        public const UInt32 TokenAllAccess = (StandardRightsRequired |
            TokenAssignPrimary |
            TokenDuplicate |
            TokenImpersonate |
            TokenQuery |
            TokenQuerySource |
            TokenAdjustPrivileges |
            TokenAdjustGroups |
            TokenAdjustDefault);
    }

    /// <summary>
    /// These are const, so their values are copied into calling code when it is compiled; changing
    /// one means rebuilding every assembly that uses it.
    /// </summary>
    public static class Constants
    {
        public const String SHORTCUTS_CONFIG = "shortcuts.conf";
        public const String AGENT_CONFIG = "agent.conf";
        public const String AGENT_TOOL = "KAgent";
        public const String AGENT_LOG_NAME = "KAgent.log";
        public const String LOG_MUTEX_NAME = "KAgentLogLock";

        /// <summary>
        /// Marker file names; SnoozeManager joins MF_SNOOZED with the user data path to form its
        /// snooze marker.
        /// </summary>
        public const String MF_CONNECTED = "AMP_CONNECTED";
        public const String MF_TUNNEL_VERIFY = "TUNNEL_VERIFY";
        public const String MF_SNOOZED = "AMP_SNOOZED";
        public const String MF_USER_DEPLOY = "KACEPATCH_USER_DEPLOY";
        public const String MF_USER_REBOOT = "KACEPATCH_USER_REBOOT";

        public const String STATUS_FILE_NAME = "SNOOZE_STATUS";
        public const String KUID_FILE_NAME = "kuid.txt";
        public const String SNOOZE_UPLOAD_FILE_NAME = "SNOOZE_REQUEST.txt";

        public const String BOOL_YES = "yes";
        public const String BOOL_TRUE = "true";

        public const String MENU_NAME_STATUS = @"Status";
        public const String MENU_NAME_INVENTORY = @"Inventory";
        public const String MENU_NAME_RESTART_AGENT = @"Restart Agent";
        public const String MENU_NAME_SNOOZE_AGENT = @"Snooze Agent";
        public const String MENU_NAME_SHORTCUTS = @"Shortcuts";
        public const String MENU_NAME_USER_DEPLOY = @"User Deploy";
        public const String MENU_NAME_USER_REBOOT = @"User Reboot";
        public const String MENU_NAME_ABOUT = @"About";
    }
}
