namespace ACE2_UI.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Properties/Resources.resx (written in the form Visual Studio's generator gives).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("ACE2_UI.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string ConflictManagerLoadingErrorMessage { get { return ResourceManager.GetString("ConflictManagerLoadingErrorMessage", Culture); } }
        internal static string ContentBannerPrefix { get { return ResourceManager.GetString("ContentBannerPrefix", Culture); } }
        internal static string ErrorNoServerCommunication { get { return ResourceManager.GetString("ErrorNoServerCommunication", Culture); } }
        internal static string Error_CannotDeleteBecauseOfDependencies { get { return ResourceManager.GetString("Error_CannotDeleteBecauseOfDependencies", Culture); } }
        internal static string Error_ExceptionOnSave { get { return ResourceManager.GetString("Error_ExceptionOnSave", Culture); } }
        internal static string Error_ManualAddError { get { return ResourceManager.GetString("Error_ManualAddError", Culture); } }
        internal static string Error_ManualAddRemoteInterfaceIdMissing { get { return ResourceManager.GetString("Error_ManualAddRemoteInterfaceIdMissing", Culture); } }
        internal static string Exception_TestException { get { return ResourceManager.GetString("Exception_TestException", Culture); } }
        internal static string FormatDeleteAliasForVisa { get { return ResourceManager.GetString("FormatDeleteAliasForVisa", Culture); } }
        internal static string FormatDeletedConnectionEventNotification { get { return ResourceManager.GetString("FormatDeletedConnectionEventNotification", Culture); } }
        internal static string FormatDeletedConnectionToIdEventNotification { get { return ResourceManager.GetString("FormatDeletedConnectionToIdEventNotification", Culture); } }
        internal static string FormatInterfaceDeleted { get { return ResourceManager.GetString("FormatInterfaceDeleted", Culture); } }
        internal static string FormatInterfaceUpdated { get { return ResourceManager.GetString("FormatInterfaceUpdated", Culture); } }
        internal static string FormatNewConnectionEventNotification { get { return ResourceManager.GetString("FormatNewConnectionEventNotification", Culture); } }
        internal static string FormatNewConnectionToIdEventNotification { get { return ResourceManager.GetString("FormatNewConnectionToIdEventNotification", Culture); } }
        internal static string FormatRemovedConnectionEventNotification { get { return ResourceManager.GetString("FormatRemovedConnectionEventNotification", Culture); } }
        internal static string FormatRemovedConnectionToIdEventNotification { get { return ResourceManager.GetString("FormatRemovedConnectionToIdEventNotification", Culture); } }
        internal static string FormatUpdateAliasForVisa { get { return ResourceManager.GetString("FormatUpdateAliasForVisa", Culture); } }
        internal static string FormatUpdateAliasNameMap { get { return ResourceManager.GetString("FormatUpdateAliasNameMap", Culture); } }
        internal static string FormatUpdateAliasNameMapError { get { return ResourceManager.GetString("FormatUpdateAliasNameMapError", Culture); } }
        internal static string FormatUpdatedConnectionEventNotification { get { return ResourceManager.GetString("FormatUpdatedConnectionEventNotification", Culture); } }
        internal static string FormatUpdatedConnectionToIdEventNotification { get { return ResourceManager.GetString("FormatUpdatedConnectionToIdEventNotification", Culture); } }
        internal static string FormatUpdatingInstrument { get { return ResourceManager.GetString("FormatUpdatingInstrument", Culture); } }
        internal static string Header_InstrumentDetailBannerFormat { get { return ResourceManager.GetString("Header_InstrumentDetailBannerFormat", Culture); } }
        internal static string LabelTestStatus_Failed { get { return ResourceManager.GetString("LabelTestStatus_Failed", Culture); } }
        internal static string LabelTestStatus_Testing { get { return ResourceManager.GetString("LabelTestStatus_Testing", Culture); } }
        internal static string LabelTestStatus_Timeout { get { return ResourceManager.GetString("LabelTestStatus_Timeout", Culture); } }
        internal static string LabelTestStatus_Verified { get { return ResourceManager.GetString("LabelTestStatus_Verified", Culture); } }
        internal static string LabelTriggerReservation_TriggerNameFormat { get { return ResourceManager.GetString("LabelTriggerReservation_TriggerNameFormat", Culture); } }
        internal static string LabelUnknown { get { return ResourceManager.GetString("LabelUnknown", Culture); } }
        internal static string Label_SFPLinkFormat { get { return ResourceManager.GetString("Label_SFPLinkFormat", Culture); } }
        internal static string MessageAliasAPI_ErrorReturnedFormat { get { return ResourceManager.GetString("MessageAliasAPI_ErrorReturnedFormat", Culture); } }
        internal static string MessageAliasAPI_TimeoutErrorFormat { get { return ResourceManager.GetString("MessageAliasAPI_TimeoutErrorFormat", Culture); } }
        internal static string MessageModifiedForm1 { get { return ResourceManager.GetString("MessageModifiedForm1", Culture); } }
        internal static string MessageModifiedForm2 { get { return ResourceManager.GetString("MessageModifiedForm2", Culture); } }
        internal static string PxiInstrument_SerialNumberPlaceholder { get { return ResourceManager.GetString("PxiInstrument_SerialNumberPlaceholder", Culture); } }
        internal static string UiAgent_AcceptSuccessSynchronous { get { return ResourceManager.GetString("UiAgent_AcceptSuccessSynchronous", Culture); } }
    }
}
