/*
 * Holds setting key names as string constants, grouped into classes by scope and into regions by
 * topic. Every constant's text equals its own identifier, so the key string can be read straight
 * from the name. Because they are const, callers compile the text into their own code, so a
 * changed value takes effect only after those callers are rebuilt, and it changes the key that is
 * looked up. Some keys appear in more than one class with the same text, so the class chosen, not
 * the string, tells the scopes apart.
 */
namespace ZALNERO.Atlas.Adapter
{
    public class KnownDatabaseSettings
    {
        #region Database Maintenance

        /// <summary>
        /// The ForLog keys mirror the general retention and backup keys below with a suffix, so the
        /// two schedules are kept under separate names; HasRetentionForLog pairs with HasRetention.
        /// </summary>
        public const string HasRetentionForLog = "HasRetentionForLog";
        public const string SelectedRetentionNumberForLog = "SelectedRetentionNumberForLog";
        public const string SelectedRetentionPeriodForLog = "SelectedRetentionPeriodForLog";
        public const string BackupPath = "BackupPath";

        public const string HasRetention = "HasRetention";

        public const string SelectedRetentionNumber = "SelectedRetentionNumber";
        public const string SelectedRetentionPeriod = "SelectedRetentionPeriod";
        public const string ShowBirthTime = "ShowBirthTime";
        public const string StartTime = "StartTime";
        /// <summary>
        /// Number and period are kept under two keys, so each can change without rewriting the
        /// other.
        /// </summary>
        public const string SelectedBackupNumber = "SelectedBackupNumber";
        public const string SelectedBackupPeriod = "SelectedBackupPeriod";
        public const string SelectedMonthsOfTheYear = "SelectedMonthsOfTheYear";
        public const string SelectedWeekDayOfTheMonth = "SelectedWeekDayOfTheMonth";
        public const string SelectedDaysOfTheWeek = "SelectedDaysOfTheWeek";
        public const string IsAutomated = "IsAutomated";
        /// <summary>
        /// These two constants are only key names; the key and vector themselves are values stored
        /// under them, not in this class.
        /// </summary>
        public const string RijndaelKey = "RijndaelKey";
        public const string RijndaelVector = "RijndaelVector";

        #endregion

        #region Security

        public const string EnforcePasswordStrength = "EnforcePasswordStrength";
        public const string PasswordRequired = "PasswordRequired";
        public const string UserListOnLogon = "UserListOnLogon";
        public const string LoginAttemptsDelay = "LoginAttemptsDelay";
        public const string AllowedLoginAttempts = "AllowedLoginAttempts";
        public const string LockoutTime = "LockoutTime";
        public const string UserPasswordExpirationTime = "UserPasswordExpirationTime";
        public const string DefaultLCID = "DefaultLCID";
        public const string LoginType = "LoginType";
        public const string AllowUsersToChangePassword = "AllowUsersToChangePassword";
        public const string AllowUsersToLoadLicense = "AllowUsersToLoadLicense";

        #endregion

        #region Log Backup

        public const string StartTimeForLog = "StartTimeForLog";
        /// <summary>
        /// ImposeUniquePatientId sits in this region but, unlike its neighbours, carries no ForLog
        /// suffix.
        /// </summary>
        public const string ImposeUniquePatientId = "ImposeUniquePatientId";
        public const string SelectedBackupNumberForLog = "SelectedBackupNumberForLog";
        public const string SelectedBackupPeriodForLog = "SelectedBackupPeriodForLog";
        public const string SelectedMonthsOfTheYearForLog = "SelectedMonthsOfTheYearForLog";
        public const string SelectedWeekDayOfTheMonthForLog = "SelectedWeekDayOfTheMonthForLog";
        public const string SelectedDaysOfTheWeekForLog = "SelectedDaysOfTheWeekForLog";

        #endregion

        #region Patient Properties

        public const string UserDefinedFields = "UserDefinedFields";
        public const string PrimaryPropertiesOnPatient = "PrimaryPropertiesOnPatient";
        public const string SecondaryPropertiesOnPatient = "SecondaryPropertiesOnPatient";
        public const string PrimaryPropertiesOnSession = "PrimaryPropertiesOnSession";
        public const string UserHiddenPropertiesOnPatient = "UserHiddenPropertiesOnPatient";
        public const string SystemHiddenPropertiesOnPatient = "SystemHiddenPropertiesOnPatient";
        public const string SystemHiddenPropertiesOnPatientEdit = "SystemHiddenPropertiesOnPatientEdit";
        public const string RequiredPropertiesOnPatient = "RequiredPropertiesOnPatient";

        #endregion

        #region Secure Log

        /// <summary>
        /// Same text as KnownUserLocalSettings.SecurityLogPath, so both constants name one key
        /// string.
        /// </summary>
        public const string SecurityLogPath = "SecurityLogPath";

        #endregion

        #region Category Fields

        /// <summary>
        /// Eight keys: the unnumbered list plus numbered ones 1 through 7.
        /// </summary>
        public const string UserDefinedCategoryFieldList = "UserDefinedCategoryFieldList";
        public const string UserDefinedCategoryFieldList1 = "UserDefinedCategoryFieldList1";
        public const string UserDefinedCategoryFieldList2 = "UserDefinedCategoryFieldList2";
        public const string UserDefinedCategoryFieldList3 = "UserDefinedCategoryFieldList3";
        public const string UserDefinedCategoryFieldList4 = "UserDefinedCategoryFieldList4";
        public const string UserDefinedCategoryFieldList5 = "UserDefinedCategoryFieldList5";
        public const string UserDefinedCategoryFieldList6 = "UserDefinedCategoryFieldList6";
        public const string UserDefinedCategoryFieldList7 = "UserDefinedCategoryFieldList7";   

        #endregion
        public const string AllowUsageStatistics = "AllowUsageStatistics";
    }

    /// <summary>
    /// Has no members and so defines no keys.
    /// </summary>
    public class KnownUserGlobalSettings
    {
    }

    /// <summary>
    /// Several keys here are Default counterparts of patient property keys in
    /// KnownDatabaseSettings; the texts differ by the Default prefix, and
    /// DefaultSecondaryPropertyOnPatient uses Property where the other uses Properties, so the
    /// strings must be copied exactly.
    /// </summary>
    public class KnownUserLocalSettings
    {
        public const string SearchableColumnConfiguration = "SearchableColumnConfiguration";
        public const string SessionRightGridWidth = "SessionRightGridWidth";
        public const string PageSize = "PageSize";
        public const string ColumnConfigurationSession = "ColumnConfigurationSession";
        public const string ColumnConfiguration = "ColumnConfiguration";
        public const string DefaultPrimaryPropertiesOnPatient = "DefaultPrimaryPropertiesOnPatient";
        public const string DefaultSecondaryPropertyOnPatient = "DefaultSecondaryPropertyOnPatient";
        public const string DefaultRequiredPropertiesOnPatient = "DefaultRequiredPropertiesOnPatient";
        public const string SystemLogPath = "SystemLogPath";
        public const string DefaultCulture = "DefaultCulture";
        public const string PatientImageMaxWidth = "PatientImageMaxWidth";
        public const string PatientImageMaxHeight = "PatientImageMaxHeight";
        public const string PatientImageQualityLevel = "PatientImageQualityLevel";
        public const string DefaultMenuTab = "DefaultMenuTab";
        public const string LeftExpanderGridWidth = "LeftExpanderGridWidth";
        public const string RightExpanderGridWidth = "RightExpanderGridWidth";
        /// <summary>
        /// Expander state is split into width and expanded keys per side, four in all.
        /// </summary>
        public const string LeftExpanderIsExpanded = "LeftExpanderIsExpanded";
        public const string RightExpanderIsExpanded = "RightExpanderIsExpanded";
        public const string SupportedImageTypes = "SupportedImageTypes";
        public const string PatientLeftGridWidth = "PatientLeftGridWidth";
        public const string UtilityItemsVisibility = "UtilityItemsVisibility";

        public const string SecurityLogPath = "SecurityLogPath";
        public const string DefaultUserHiddenPropertiesOnPatient = "DefaultUserHiddenPropertiesOnPatient";
        /// <summary>
        /// UserHiddenPropertiesOnPatient has the same text as the KnownDatabaseSettings key, next
        /// to its Default counterpart above.
        /// </summary>
        public const string UserHiddenPropertiesOnPatient = "UserHiddenPropertiesOnPatient";
        public const string SessionCommentContainerExpanded = "SessionCommentContainerExpanded";
        public const string PatientCommentContainerExpanded = "PatientCommentContainerExpanded";
        public const string PatientAdditionalInformationExpanded = "PatientAdditionalInformationExpanded";

        /// <summary>
        /// Enabled and visible lists are kept under two keys, so an application can be one without
        /// the other.
        /// </summary>
        public const string ApplicationEnabledList = "ApplicationEnabledList";
        public const string ApplicationVisibleList = "ApplicationVisibleList";

    }

}
