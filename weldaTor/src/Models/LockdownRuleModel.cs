/*
 * Defines a lockdown rule as a name, a list of user strings and a list of key entries, each
 * pairing a LockdownKey member with a parameter string. The constructor creates both lists empty,
 * so they are non-null on a fresh instance, but as public fields they can still be replaced with
 * null. LockdownKey lists its settings mostly as Enable/Disable pairs of consecutive numbers, plus
 * a few unpaired members.
 */
using System.Collections.Generic;

namespace weldaTor.Models
{
    public class LockdownRuleModel
    {
        public string Name { get; set; }

        public List<string> Users;
        /// <summary>
        /// List imposes neither uniqueness nor ordering, so the same LockdownKey can appear more
        /// than once in Keys.
        /// </summary>
        public List<LockdownRuleKeyModel> Keys;

        public LockdownRuleModel()
        {
            Users = new List<string>();
            Keys = new List<LockdownRuleKeyModel>();
        }

    }

    public class LockdownRuleKeyModel
    {
        public LockdownKey Key { get; set; }
        /// <summary>
        /// Free-form text; nothing in this model ties its format to the chosen Key.
        /// </summary>
        public string Parameters { get; set; }
    }

    /// <summary>
    /// Every member has an explicit number, so reordering members leaves their values unchanged;
    /// the numbers are not contiguous (43–49, 78–79, 88–99, 126–149, 152–159 and 164–169 are
    /// unused).
    /// </summary>
    public enum LockdownKey
    {
        /// <summary>
        /// Through 42 each Enable member is odd and its Disable even, from 50 to 111 Enable is
        /// even, and after the unpaired members at 112–114 and 123 the parity shifts again, so
        /// parity alone cannot tell Enable from Disable.
        /// </summary>
        StartMenuEnable = 1,
        StartMenuDisable = 2,

        AttachProgramEnable = 3,
        AttachProgramDisable = 4,

        LockSessionEnable = 5,
        LockSessionDisable = 6,

        ProgramFrequentlyEnable = 7,
        ProgramFrequentlyDisable = 8,

        HelpMenuEnable = 9,
        HelpMenuDisable = 10,

        MyPicturesEnable = 11,
        MyPicturesDisable = 12,

        MyDocumentsEnable = 13,
        MyDocumentsDisable = 14,

        MyMusicEnable = 15,
        MyMusicDisable = 16,

        ControlPanelEnable = 17,
        ControlPanelDisable = 18,

        AllProgramsEnable = 19,
        AllProgramsDisable = 20,

        UserFolderEnable = 21,
        UserFolderDisable = 22,

        NetworkConnectionsEnable = 23,
        NetworkConnectionsDisable = 24,

        MyComputerEnable = 25,
        MyComputerDisable = 26,

        DefaultProgramsEnable = 27,
        DefaultProgramsDisable = 28,

        DevicesPrintersEnable = 29,
        DevicesPrintersDisable = 30,

        SearchEnable = 31,
        SearchDisable = 32,

        ContextStartAndTaskbarEnable = 33,
        ContextStartAndTaskbarDisable = 34,

        LogoffEnable = 35,
        LogoffDisable = 36,

        ShutdownEnable = 37,
        ShutdownDisable = 38,

        RunEnable = 39,
        RunDisable = 40,

        DragAndDropEnable = 41,
        DragAndDropDisable = 42,

        ActionCenterEnable = 50,
        ActionCenterDisable = 51,

        RightClickDesktopEnable = 52,
        RightClickDesktopDisable = 53,

        /// <summary>
        /// Named Access/NotAccess instead of Enable/Disable, but still paired with the lower number
        /// first.
        /// </summary>
        CDriveAccess = 54,
        CDriveNotAccess = 55,

        AllDriveAccess = 56,
        AllDriveNotAccess = 57,

        USBReadOnlyEnable = 58,
        USBReadOnlyDisable = 59,

        USBAccessEnable = 60,
        USBAccessDisable = 61,

        ShowCDriveEnable = 62,
        ShowCDriveDisable = 63,

        ShowAllDrivesEnable = 64,
        ShowAllDrivesDisable = 65,

        ChangeWindowsUpdateSettingsEnable = 66,
        ChangeWindowsUpdateSettingsDisable = 67,

        AddingPrintersEnable = 68,
        AddingPrintersDisable = 69,

        /// <summary>
        /// ControlPanelDisallow and ControlPanelDisallowDisable form a pair of their own, separate
        /// from ControlPanelEnable/ControlPanelDisable at 17–18.
        /// </summary>
        ControlPanelDisallow = 70,
        ControlPanelDisallowDisable = 71,

        LockTaskBarEnable = 72,
        LockTaskBarDisable = 73,

        ChangeWallpaperEnable = 74,
        ChangeWallpaperDisable = 75,

        RemovingPrintersEnable = 76,
        RemovingPrintersDisable = 77,

        ModifyPasswordEnable = 80,
        ModifyPasswordDisable = 81,

        TaskManagerEnable = 82,
        TaskManagerDisable = 83,

        LogoffLockScreenEnable = 84,
        LogoffLockScreenDisable = 85,

        FastSessionEnable = 86,
        FastSessionDisable = 87,

        InternetOptionsEnable = 100,
        InternetOptionsDisable = 101,

        DeleteBrowsingHistoryEnable = 102,
        DeleteBrowsingHistoryDisable = 103,

        FullRestrictedModeEnable = 104,
        FullRestrictedModeDisable = 105,

        ContextMenuEnable = 106,
        ContextMenuDisable = 107,

        StatusBarEnable = 108,
        StatusBarDisable = 109,

        IERestrictionsDenyAllEnable = 110,
        IERestrictionsDenyAllDisable = 111,

        /// <summary>
        /// These three members have no Enable/Disable counterpart; together with HomePage they are
        /// the only unpaired members.
        /// </summary>
        IERestrictionsAllowSites = 112,
        IERestrictionsDenySites = 113,
        IERestrictionsInit = 114,

        CloseEnable = 115,
        CloseDisable = 116,

        FavoritesEnable = 117,
        FavoritesDisable = 118,

        NavButtonEnable = 119,
        NavButtonDisable = 120,

        PrintingEnable = 121,
        PrintingDisable = 122,

        HomePage = 123,

        DeleteCookiesEnable = 124,
        DeleteCookiesDisable = 125,

        RestrictAppEnable = 150,
        RestrictAppDisable = 151,

        CortanaSearchEnable = 160,
        CortanaSearchDisable = 161,

        CortanaSearchTaskBarIconEnable = 162,
        CortanaSearchTaskBarIconDisable = 163,

        ContextMenuStartWin10Enable = 170,
        ContextMenuStartWin10Disable = 171
    }
}
