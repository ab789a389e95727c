namespace Keysight.Visa
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {

        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((object.ReferenceEquals(resourceMan, null)))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Keysight.Visa.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AllowedGpibInterfaceNativeEventTypes
        {
            get
            {
                return ResourceManager.GetString("AllowedGpibInterfaceNativeEventTypes", resourceCulture);
            }
        }

        internal static string AllowedVxiBackplaneNativeEventTypes
        {
            get
            {
                return ResourceManager.GetString("AllowedVxiBackplaneNativeEventTypes", resourceCulture);
            }
        }

        internal static string AllowedVxiNativeEventTypes
        {
            get
            {
                return ResourceManager.GetString("AllowedVxiNativeEventTypes", resourceCulture);
            }
        }

        internal static string ArrayCountExceeds32BitLimitation
        {
            get
            {
                return ResourceManager.GetString("ArrayCountExceeds32BitLimitation", resourceCulture);
            }
        }

        internal static string ArrayCountOutOfRange
        {
            get
            {
                return ResourceManager.GetString("ArrayCountOutOfRange", resourceCulture);
            }
        }

        internal static string ArrayIndexOutOfRange
        {
            get
            {
                return ResourceManager.GetString("ArrayIndexOutOfRange", resourceCulture);
            }
        }

        internal static string Attr64ValueTooLarge
        {
            get
            {
                return ResourceManager.GetString("Attr64ValueTooLarge", resourceCulture);
            }
        }

        internal static string BufferCountOutOfRange
        {
            get
            {
                return ResourceManager.GetString("BufferCountOutOfRange", resourceCulture);
            }
        }

        internal static string BufferIndexOutOfRange
        {
            get
            {
                return ResourceManager.GetString("BufferIndexOutOfRange", resourceCulture);
            }
        }

        internal static string CannotInstantiateVisaNetProvider
        {
            get
            {
                return ResourceManager.GetString("CannotInstantiateVisaNetProvider", resourceCulture);
            }
        }

        internal static string EndStringNotSupportedForPointerBasedReads
        {
            get
            {
                return ResourceManager.GetString("EndStringNotSupportedForPointerBasedReads", resourceCulture);
            }
        }

        internal static string EventHandlerNotRegistered
        {
            get
            {
                return ResourceManager.GetString("EventHandlerNotRegistered", resourceCulture);
            }
        }

        internal static string GpibIntfcServiceRequestEventNotSupported
        {
            get
            {
                return ResourceManager.GetString("GpibIntfcServiceRequestEventNotSupported", resourceCulture);
            }
        }

        internal static string HiSLIPMaximumMessageKBytesNotSupported
        {
            get
            {
                return ResourceManager.GetString("HiSLIPMaximumMessageKBytesNotSupported", resourceCulture);
            }
        }

        internal static string HiSLIPOverlapEnabledNoSupported
        {
            get
            {
                return ResourceManager.GetString("HiSLIPOverlapEnabledNoSupported", resourceCulture);
            }
        }

        internal static string HiSLIPProtocolVersionNotSupported
        {
            get
            {
                return ResourceManager.GetString("HiSLIPProtocolVersionNotSupported", resourceCulture);
            }
        }

        internal static string InvalidAsyncResult
        {
            get
            {
                return ResourceManager.GetString("InvalidAsyncResult", resourceCulture);
            }
        }

        internal static string InvalidJobID
        {
            get
            {
                return ResourceManager.GetString("InvalidJobID", resourceCulture);
            }
        }

        internal static string IResourceManagerNotImplemented
        {
            get
            {
                return ResourceManager.GetString("IResourceManagerNotImplemented", resourceCulture);
            }
        }

        internal static string NoNativeEnumMappingForType
        {
            get
            {
                return ResourceManager.GetString("NoNativeEnumMappingForType", resourceCulture);
            }
        }

        internal static string NoNativeEnumMappingForValue
        {
            get
            {
                return ResourceManager.GetString("NoNativeEnumMappingForValue", resourceCulture);
            }
        }

        internal static string SessionForEventIsDisposed
        {
            get
            {
                return ResourceManager.GetString("SessionForEventIsDisposed", resourceCulture);
            }
        }

        internal static string UnknownVisaInterfaceType
        {
            get
            {
                return ResourceManager.GetString("UnknownVisaInterfaceType", resourceCulture);
            }
        }

        internal static string UnrecognizedGpibInterfaceRemoteLocalMode
        {
            get
            {
                return ResourceManager.GetString("UnrecognizedGpibInterfaceRemoteLocalMode", resourceCulture);
            }
        }

        internal static string UnrecognizedRemoteLocalMode
        {
            get
            {
                return ResourceManager.GetString("UnrecognizedRemoteLocalMode", resourceCulture);
            }
        }

        internal static string VisaErrorWithDescriptionOnly
        {
            get
            {
                return ResourceManager.GetString("VisaErrorWithDescriptionOnly", resourceCulture);
            }
        }

        internal static string VisaErrorWithInfo
        {
            get
            {
                return ResourceManager.GetString("VisaErrorWithInfo", resourceCulture);
            }
        }

        internal static string VisaErrorWithMacroNameOnly
        {
            get
            {
                return ResourceManager.GetString("VisaErrorWithMacroNameOnly", resourceCulture);
            }
        }

        internal static string VisaErrorWithoutInfo
        {
            get
            {
                return ResourceManager.GetString("VisaErrorWithoutInfo", resourceCulture);
            }
        }

        internal static string WrongAsyncResult
        {
            get
            {
                return ResourceManager.GetString("WrongAsyncResult", resourceCulture);
            }
        }
    }
}
