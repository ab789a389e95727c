/*
 * Fetches a driver-update XML description in the background and keeps the parsed result for
 * callers who ask which drivers can be downloaded. The inherited TimedDiscovery loop reads the URL
 * stored under the given nonconfig key and passes the fetched document to ProcessXml. It then
 * hands the result to ProcessModelInfo, which replaces the stored model.
 * GetDriverAvailableForDownloadArgMap flattens that model into one argument map per supported
 * instrument model, and it answers with an empty list when the model is null.
 */
using Agilent.ACE2.Shared.ACEModel;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.Tlo.Kf.Comm;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class DriverDownloadAvailableController : WebUpdate<DriverDownloadModel>, IDriverDownloadAvailableController, IInternalAgent
    {
        #region Constructors

        public DriverDownloadAvailableController(INonconfigDataManager nonconfigDataManager, IAceLog aceLog)
            : base(nonconfigDataManager, aceLog, "DriverUpdateChecksDisabled")
        {
            // Null means no update description has been processed yet, and readers treat that as
            // no drivers.
            Model = null;
        }

        #endregion

        #region Properties

        private DriverDownloadModel Model { get; set; }

        #endregion

        #region overrides

        void IInternalAgent.StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Runs the discovery loop on a pool task until the token is cancelled. The second
            // argument is the nonconfig key whose stored value overrides the default URL.
            Task.Factory.StartNew(() => TimedDiscovery(cancellationToken, "DriverUpdateWebUrl", "http://updates.example/find/driverversioninfo"));
        }

        void IInternalAgent.Initialize()
        {
        }

        public ArgMap GetDriverAvailableForDownloadArgMap()
        {
            var updates = new ArgList();

            if (Model != null)
            {
                foreach (var installed in Model.GetAllInstruments())
                {
                    var argMap = new ArgMap
                    {
                        {"DriverAvailableInstrumentName", installed.InstrumentName},
                        {"DriverAvailableId", installed.Driver.Id},
                        {"DriverAvailableType", installed.Driver.Type},
                        {"DriverAvailableVersion", installed.Driver.Version},
                        {"DriverAvailableDescription", installed.Driver.Description},
                        {"DriverAvailableUrl", installed.Driver.Url}
                    };

                    updates.Add(argMap);
                }
            }
            // The list is wrapped under a single key, so callers always get a map, holding an
            // empty list when nothing is known.
            return new ArgMap { { "DriverAvailableArgList", updates } };
        }

        protected override DriverDownloadModel ProcessXml(XmlDocument document)
        {
            if (document == null)
                return null;

            try
            {
                var documentElement = document.DocumentElement;
                if (documentElement == null)
                    return null;

                var nodes = documentElement.SelectNodes("./Driver");
                if (nodes == null)
                    return null;

                DriverDownloadModel driverModel = new DriverDownloadModel();
                foreach (XmlNode node in nodes)
                {
                    DownloadDriverRecord driver = new DownloadDriverRecord
                    {
                        Id = GetAttribute(node, "id"),
                        Version = GetAttribute(node, "version"),
                        Type = GetNodeValue(node, "Type"),
                        Url = GetNodeValue(node, "Url"),
                        Description = GetNodeValue(node, "Description"),
                        SupportedInstrumentModels = GetNodeValue(node, "SupportedInstrumentModels")
                    };

                    // One Driver element fans out into one record per comma-separated model, and
                    // each record shares the same driver record; for example "A,b" gives records
                    // keyed "A" and "B". A missing SupportedInstrumentModels element yields an
                    // empty string, which splits into one empty model name.
                    var splitString = driver.SupportedInstrumentModels.Split(',');
                    foreach (var model in splitString)
                    {
                        driverModel.AddInstrument(new DownloadInstrumentRecord(model.ToUpperInvariant(), driver));
                    }
                }

                return driverModel;
            }
            catch (Exception e)
            {
                if(AceLog != null)
                {
                    AceLog.Message(e.Message);
                }
            }

            // An exception while parsing ends up here, and a null result makes ProcessModelInfo
            // clear the stored model.
            return null;
        }

        protected override void ProcessModelInfo(DriverDownloadModel model)
        {
            Model = model;
        }
        #endregion
    }
}
