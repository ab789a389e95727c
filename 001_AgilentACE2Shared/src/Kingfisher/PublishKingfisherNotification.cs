using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.Tlo.Kf.Comm;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.Kingfisher
{
    /// <summary>
    /// Kingfisher specific implementation to publishing API status
    /// </summary>
    public class PublishKingfisherNotification : IPublishApiNotification
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public PublishKingfisherNotification()
        {
        }

        /// <summary>
        /// Kf specific implementation
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="data"></param>
        public void PublishThis(string topic, ArgMap data)
        {
            ICommMgr commManager = CommMgr.instance;
            if ((commManager == null) || string.IsNullOrEmpty(topic))
            {
                return;
            }
            if (data == null)
            {
                return;
            }
            commManager.Publish(topic, data);
        }
    }
}
