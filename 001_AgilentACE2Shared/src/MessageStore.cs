using System.Collections.Generic;
using System.Linq;


namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// Used to create mitigations to store for presentation in the UI
    /// </summary>
    public class MessageRecord
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MessageRecord()
        {
            MessageId = string.Empty;
            Context = string.Empty;
            MessageFormatId = string.Empty;
            Parameters = new List<string>();
        }
        /// <summary>
        /// Constructor that allows the user to set a message name at creation time
        /// </summary>
        /// <param name="name"></param>
        public MessageRecord(string name, string messageKey)
        {
            MessageId = name;
            Context = string.Empty;
            MessageFormatId = messageKey;
            Parameters = new List<string>();
        }

        /// <summary>
        /// Gets the name of the mitigation that was created
        /// </summary>
        public string MessageId { get; set; }
        /// <summary>
        /// Gets the context associated with a recorded mitigation.  This can be set to signify where this mitigation occured
        /// </summary>
        public string Context { get; set; }
        /// <summary>
        /// Gets the format string id that will be substituted at display time
        /// </summary>
        public string MessageFormatId { get; set; }
        /// <summary>
        /// Gets the list of parameters used at display time in the format string
        /// </summary>
        public List<string> Parameters { get; private set; }
        /// <summary>
        /// Adder for additional parameters
        /// </summary>
        /// <param name="value"></param>
        public void AddParameter(string value)
        {
            if (string.IsNullOrEmpty(value)) { return; }
            Parameters.Add(value);
        }
    }
    /// <summary>
    /// Message store for storing mitigations to present at the user interface
    /// </summary>
    public class MessageStore
    {
        /// <summary>
        /// Keep track of a ModelElement as a context for these messages
        /// </summary>
        private ModelElement _context;
        /// <summary>
        /// List of message recordsrecods
        /// </summary>
        private List<MessageRecord> _mitigations = new List<MessageRecord>();

        /// <summary>
        /// Call this constructure to set the ModelElement context for these messages
        /// </summary>
        /// <param name="context">Context element to how this message belongs</param>
        public MessageStore(ModelElement context)
        {
            _context = context;
        }

        /// <summary>
        /// Add this instance of a message
        /// </summary>
        /// <param name="record">Message record</param>
        public void AddMitigation(MessageRecord record)
        {
            if (record == null) { return; }
            this.Records.Add(record);
        }
        /// <summary>
        /// Retrieve all messages
        /// </summary>
        /// <returns>A list of message records</returns>
        public List<MessageRecord> GetAllMessages()
        {
            SetCurrentContext(this.Records);
            return this.Records;
        }
        /// <summary>
        /// Find a list of messages by the message Id that returns all messages with the same message Id regardless
        /// of context
        /// </summary>
        /// <param name="name">Message name to look up</param>
        /// <returns>A subset of the message store based on the criteria</returns>
        public List<MessageRecord> FindMessagesByName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            var retrieved = from r in this.Records
                            where (r.MessageId == name)
                            select r;
            var result = retrieved.ToList<MessageRecord>();
            SetCurrentContext(result);
            return result;
        }
        /// <summary>
        /// Find a list of messages by the message Id that returns all messages with the same message Id and context
        /// </summary>
        /// <param name="name">Message name to look up</param>
        /// <param name="context">Context to look up</param>
        /// <returns>A subset of the message store based on the criteria</returns>
        public List<MessageRecord> FindMessagesByNameAndContext(string name, string context)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            if (string.IsNullOrEmpty(context)) { return null; }
            SetCurrentContext(this.Records);
            var retrieved = from r in this.Records
                            where r.MessageId == name
                            && r.Context == context
                            select r;
            var result = retrieved.ToList<MessageRecord>();
            return result;
        }
        /// <summary>
        /// This function allows one or more messages to be removed from the message data store. Easy to obtain a 
        /// List of records by calling one of the Find methods
        /// </summary>
        /// <param name="records">The records to remove</param>
        public void RemoveMessages(List<MessageRecord> records)
        {
            if (records == null) { return; }
            foreach (var rec in records)
            {
                this.Records.Remove(rec);
            }
        }
        /// <summary>
        /// Remove messages that match the id
        /// </summary>
        /// <param name="messageId">Message id to find and delete messages with that id</param>
        public void RemoveMessages(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                return;
            }
            this.Records.RemoveAll(i => i.MessageId == messageId);
        }
        /// <summary>
        /// Copy all message data from this instance of the object into target
        /// </summary>
        /// <param name="target"></param>
        public void CopyDataTo(MessageStore target)
        {
            target.Records.Clear();
            foreach (var r in this.Records)
            {
                MessageRecord copy = new MessageRecord();
                copy.MessageId = r.MessageId;
                copy.Context = r.Context;
                copy.MessageFormatId = r.MessageFormatId;
                foreach (var p in r.Parameters)
                {
                    copy.AddParameter(p);
                }
                target.AddMitigation(copy);
            }
        }
        /// <summary>
        /// Basic property accessor to abstract access to the private list of messages
        /// </summary>
        private List<MessageRecord> Records
        {
            get { return _mitigations; }
            set { _mitigations = value; }
        }
        /// <summary>
        /// Derived classes can override this method to create their own context setting mechanism for instance
        /// messages are uique to a paricular channel and therefore the context will be the channel name
        /// </summary>
        /// <param name="recordSet">Gets the record set for the whole list</param>
        protected virtual void SetCurrentContext(List<MessageRecord> recordSet)
        {
            foreach (var v in recordSet)
            {
                v.Context = _context.VisaName;
            }
        }
    }
}
