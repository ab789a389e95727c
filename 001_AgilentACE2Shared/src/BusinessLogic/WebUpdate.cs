using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Web;
using System.Threading;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    /// <summary>
    /// A base class for discovery of web updates to the ACE.
    /// </summary>
    public abstract class WebUpdate<T>
    {
        #region Constructors

        protected WebUpdate(INonconfigDataManager nonconfigDataManager, IAceLog aceLog, string disableDataName)
        {
            NonConfigDataManager = nonconfigDataManager;
            AceLog = aceLog;
            Enabled = new ManualResetEvent(false);
            DisableDataName = disableDataName;
        }

        #endregion

        #region Protected Members, Properties, and Overridable Functions

        protected IAceLog AceLog { get; set; }
        protected INonconfigDataManager NonConfigDataManager { get; set; }
        
        #endregion

        #region Private Members and Properties

        private ManualResetEvent Enabled { get; set; }
        private string DisableDataName { get; set; }
        
        #endregion

        #region Properties, Overridable Functions, general and not protected

        /// <summary>
        /// Disable or enable update checks via the web by setting this
        /// to 'true' or 'false,' respectively.
        /// </summary>
        /// 
        /// This setting is stored in the nonconfig data under the key given to the constructor.
        public bool DisableIolsUpdateChecks
        {
            get
            {
                return GetDisableIolsUpdateChecks();
            }

            set
            {
                SetDisableIolsUpdateChecks(value);
            }
        }

        protected virtual bool GetDisableIolsUpdateChecks()
        {
            var nnd = NonConfigDataManager.GetNonconfigData();
            var value = nnd.GetIolsInfo(DisableDataName, false);
            return value;
        }

        protected virtual void SetDisableIolsUpdateChecks(bool disabled)
        {
            var nnd = NonConfigDataManager.GetNonconfigData();
            nnd.AddIolsInfo(DisableDataName, disabled.ToString());
            NonConfigDataManager.SaveNonconfigData(nnd);

            if (disabled == false)
                Enabled.Set();
        }

        #endregion

        #region Protected Overridables

        protected abstract T ProcessXml(XmlDocument document);
        protected abstract void ProcessModelInfo(T model);

        #endregion

        #region Timed Discovery

        /// <summary>
        /// Timed update discovery.  Periodically reads the update description from the
        /// configured URL and processes it, until cancellation is requested.
        ///
        /// Enabling update checks wakes the loop early.  After a failed read the next
        /// attempt happens after the configured interval, but at most one day later.
        /// </summary>
        protected void TimedDiscovery(CancellationToken cancellationToken, string keyForDownloadUrl, string defaultDownloadUrl)
        {
            string routine = null;
            if (AceLog != null)
            {
                routine = LogUtils.MethodName(this);
                AceLog.Message(string.Format("{0} TimedDiscovery thread started.", LogUtils.MethodName(this)));
            }

            TimeSpan waitTime = TimeSpan.FromDays(7);
            do
            {
                try
                {
                    // A lot going on in this loop
                    var nnd = NonConfigDataManager.GetNonconfigData();

                    // Get the interval from settingsData; the retry interval is clipped to 1 day maximum
                    var keyString = nnd.GetIolsInfo("UpdateCheckInterval", "7");
                    TimeSpan interval;
                    bool goodData = TimeSpan.TryParse(keyString, out interval);
                    if (!goodData)
                        TimeSpan.TryParse("7", out interval);

                    TimeSpan maxInterval = TimeSpan.FromDays(1);
                    if (interval < maxInterval)
                        maxInterval = interval;

                    if (DisableIolsUpdateChecks)
                        waitTime = interval;
                    else
                    {
                        // Set the timeout
                        int timeout = nnd.GetIolsInfo("UpdateWebTimeoutMilliseconds", 60000);

                        // Get the URL from settingsData
                        string updateUrl = nnd.GetIolsInfo(keyForDownloadUrl, defaultDownloadUrl);

                        // Get the update information via the web (or maybe via a local file).
                        XmlDocument document = GetWebUpdateContent(updateUrl, timeout);  // this can throw.

                        if (document != null)
                        {
                            waitTime = interval;

                            // Process it
                            var model = ProcessXml(document);
                            ProcessModelInfo(model);  // e.g. save it 
                        }
                        else
                        {
                            waitTime = maxInterval;
                        }

                        Enabled.Reset();
                    }
                }
                catch (Exception ex)
                {
                    Enabled.Reset();
                    if (waitTime > TimeSpan.FromDays(1))
                        waitTime = TimeSpan.FromDays(1);
                    if (AceLog != null)
                        AceLog.Message(string.Format("{0} TimedDiscovery caught Exception:\n{1}", routine, ex));
                }
            }
            while (WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, Enabled }, waitTime) != 0 /* not cancelled */);

            if (AceLog != null)
            {
                AceLog.Message(string.Format("=== {0} TimedDiscovery thread finished.", routine));
            }
        }
        #endregion

        #region Static Utilities

        /// <summary>
        /// Takes in either an http or file path to an XML file
        /// that describes an update, converts it to an XMLDocument.
        /// </summary>
        /// <returns>null on error</returns>
        protected XmlDocument GetWebUpdateContent(string updateUrl, int timeout)
        {
            HttpWebResponse webResponse = null;
            StreamReader reader = null;
            var content = String.Empty;

            try
            {
                // This code handles the case of either a http path or a file path
                Uri updateUri = new Uri(updateUrl);
                if (updateUri.IsFile)
                {
                    var fileName = updateUri.LocalPath;
                    reader = new StreamReader(fileName);
                    content = reader.ReadToEnd();
                }
                else
                {
                    HttpWebRequest request = (HttpWebRequest) WebRequest.Create(updateUrl);
                    request.AllowAutoRedirect = true;
                    request.Timeout = timeout;

                    // This next call can time out - runs into WebException, <none> inner exception,
                    // and 'The operation has timed out.' as the message.
                    webResponse = (HttpWebResponse) request.GetResponse();

                    if (webResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var stream = webResponse.GetResponseStream();

                        // PREsharp warning 6502  Be defensive in case stream returns null
#pragma warning disable 6502
                        if (stream == null)
                            return null;
#pragma warning restore 6502

                        reader = new StreamReader(stream);
                        content = reader.ReadToEnd();
                    }
                }

                if (content.Length == 0)  // 'no file' case
                    return null;

                // Now load the content into an XML document
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(content);
                return document;
            }
            catch (WebException ex)
            {
                if (AceLog != null)
                {
                    // This exception is probably the most common - when ACE is running offline
                    if (webResponse != null && webResponse.StatusCode == HttpStatusCode.NotFound)
                        AceLog.Message(string.Format("WebUpdate.GetWebUpdateContent: Caught WebException from request to {0}: request timed out", updateUrl));
                    else
                        AceLog.Message(string.Format("WebUpdate.GetWebUpdateContent: Caught WebException from request to {0}:\n{1}", updateUrl, ex));
                }
            }
            catch (Exception ex)
            {
                if (AceLog != null)
                {
                    AceLog.Message(string.Format("WebUpdate.GetWebUpdateContent: Caught Exception from request to {0}:\n{1}", updateUrl, ex.Message));
                }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                if (webResponse != null)
                    webResponse.Close();
            }

            return null;
        }

        /// <summary>
        /// Reads an XML node's attribute from an XML element.  Returns an empty string if this fails for any reason.
        /// </summary>
        protected string GetAttribute(XmlNode node, string attrName)
        {
            if (node == null)
                return String.Empty;

            var attribute = node.SelectSingleNode("@" + attrName);
            if (attribute == null)
                return String.Empty;

            return attribute.Value.Trim();
        }

        /// <summary>
        /// Reads an XML node's value from an XML element.  Returns an empty string if this fails for any reason.
        /// </summary>
        protected string GetNodeValue(XmlNode parent, string element)
        {
            var node = GetNode(parent, element);
            return GetNodeText(node);
        }

        /// <summary>
        /// General convenience shortcut to parent.SelectSingleNode(element).
        /// </summary>
        protected XmlNode GetNode(XmlNode parent, string element)
        {
            return parent.SelectSingleNode(element);
        }

        /// <summary>
        /// Returns the unescaped, trimmed InnerText value from an XML node.  Returns an empty string if this fails for any reason.
        /// </summary>
        protected string GetNodeText(XmlNode node)
        {
            if (node == null)
                return String.Empty;

            return HttpUtility.HtmlDecode(node.InnerText.Trim());
        }
        #endregion
    }
}
