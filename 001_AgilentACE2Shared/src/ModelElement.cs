/*
 * Models instrument-connection elements as an in-memory tree linked through Parent references,
 * with a generic element base, a device layer adding identity data, and chassis and GPIB devices
 * that build their own address strings from their parent interface. Each element carries status
 * flags, and DisplayState ranks them into a single display state. Comparison works on two levels:
 * IsEquivalent decides whether two objects describe the same physical item, and IsSameState also
 * requires matching flags and a matching ancestor chain. Copies are made by MakeCopy or CopyTo.
 * Both run a chain of CopyDataTo overrides, base first, and each override copies only the fields
 * it owns.
 */
using Agilent.ACE2.SharedNames;
using System;
using System.Collections;
using Agilent.ACE2.Shared.Io;
using Agilent.ACE2.Logger.Interface;
using System.Collections.Generic;

namespace Agilent.ACE2.Shared
{
	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// The Root container of all IOConfig data. This object tree is initialized with
	/// the contents of the persistent data store and maintained throughout the lifetime
	/// of the process.
	/// </summary>
	public class ModelElement : IEquatable<ModelElement>
	{
		///////////////////////////////////////////////////
		// VISA resource Name portion vars

		/// <summary>
		/// _dirtyKey: not serialized. If true, the VisaName changed - update saved CVS file
		/// </summary>
		protected bool _dirtyKey = false;
		/// <summary>
		/// _dirty: not serialized, maintained by presentation layer. If true, save CVS
		/// file to recover data in case of lengthy data collection and possible crash
		/// </summary>
		bool _dirty = false;
		/// <summary>
		/// UI Hide state of this element, not persisted.
		/// </summary>
		bool _hidden = false;
		/// <summary>
		/// Status flags that DisplayState ranks. Disabled, Failed, Warning and Verified also take
		/// part in IsSameState, while New does not.
		/// </summary>
		bool _disabled = false;
		bool _failed = false;
		bool _warning = false;
		bool _verified = false;
		bool _new = false;
		/// <summary>
		/// Indicates an element that is in the Fail holding area which is slated for deletion by the user, but not yet deleted
		/// </summary>
		bool _deleted = false;
		/// <summary>
		/// True if this element was created from data in the DB at startup
		/// </summary>
		bool _fromDataStore = false;
		/// <summary>
		/// True indicates we actively verified over software that this resource is present and reachable at verification time
		/// </summary>
		bool _activelyVerified = false;
		/// <summary>
		/// True indicates we used PnP C processing to verify this instrument's presence
		/// Only used for identification of icons at time of verification
		/// </summary>
		bool _fromConfigStore = false;
		/// <summary>
		/// True indicates that our software verified this resource to be a real PXI backplane or embedded resource and not just a VISA token
		/// </summary>
		bool _pxiVerified = false;
		/// <summary>
		/// Set through MDNSVerified and carried over by CopyDataTo; it is not part of IsSameState.
		/// </summary>
		bool _mDNSVerified = false;
		/// <summary>
		/// Exposed as AgentName. IsEquivalent requires it to match exactly, so the same address
		/// reported by two agents counts as two elements.
		/// </summary>
		protected string _agentKey = string.Empty;
		/// <summary>
		/// GUID
		/// </summary>
		protected string _persistentId = string.Empty;
		/// <summary>
		/// iFQDN + unique serial number = unique key. No two IFQDN's can include the 
		/// same instrument serial number.
		/// VISA Name
		/// </summary>
		protected string _elementKey = string.Empty;
		/// <summary>
		/// Exposed as ParentId. ElementIsMyParent and ElementIsMyChild match it against a
		/// PersistentId. It is stored separately from _parent, and setting one never updates the
		/// other.
		/// </summary>
		string _parentHashKey = string.Empty;
		///////////////////////////////////////////////////////////////
		/// VISA resource Name portion vars

		/// <summary>
		/// Friendly user-chosen name, default is hex instrument serial number.
		/// </summary>
		protected string _friendlyName = string.Empty;
		/// <summary>
		/// Hostname or VISA resource Name, user-chosen and user-changeable GPIB-VXI style VISA address.
		/// </summary>
		protected string _explicitName = string.Empty;
		/// <summary>
		/// User-chosen text describing this element.
		/// Alias or Description
		/// </summary>
		string _description = string.Empty;
		/// <summary>
		/// CSV string of discovery sources which have verified this instrument, e.g. "GPIB,VXI,LXI"
		/// "VISA" tokens.
		/// </summary>
		string _discoverySources = string.Empty;

		/// <summary>
		/// Text describing how this Core Server internal element fails verification.
		/// </summary>
		protected string _failedReason = string.Empty;
		/// <summary>
		/// Text describing how this Core Server internal element warns during verification.
		/// </summary>
		protected string _warningReason = string.Empty;
		/// <summary>
		/// Mitigation messages for the element when there is an error or warning for the element.
		/// </summary>
		MessageStore _mitigations;

		/// <summary>
		/// Object reference used by DisplayState, IsSameState and the address builders. CopyDataTo
		/// copies the reference itself, so a copy points at the same parent object.
		/// </summary>
		ModelElement _parent;

		/// <summary>
		/// Model elements knows whether it's device discovery should be enabled or disabled
		/// </summary>
		bool _deviceDiscoveryEnabled = true;

		/// <summary>
		/// When true, description for the element was from discovery, not by a user. So the model can still be changed from discovery.
		/// </summary>
		bool _staticallyDefined = false;
		/// <summary>
		/// A description for the element type (C++ class) when element was from live discovery.
		/// </summary>
		string _elementType = string.Empty;

		/// <summary>
		/// Constructs a new Element.
		/// </summary>
		public ModelElement()
		{
			// Every new element gets a fresh GUID. MakeCopy overwrites it with the source's id
			// through CopyDataTo, so a copy keeps its original's identity.
			_persistentId = System.Guid.NewGuid().ToString(); // construct a new GUID in text/char form
			// The store is created with this element as its owner. CopyDataTo copies into the
			// destination's existing store and never replaces the store itself.
			_mitigations = new MessageStore(this);
		}

		/// <summary>
		/// Identity used by Equals, by ToString when VisaName is empty, and by the parent and child
		/// checks.
		/// </summary>
		public string PersistentId
		{
			get
			{
				return _persistentId;
			}
			set
			{
				_persistentId = value;
			}
		}
		
		/// <summary>
		/// Backed by _agentKey. ModelChassis sets it from the PXI agent, and ModelDeviceGpib takes
		/// it from its constructor argument.
		/// </summary>
		public string AgentName
		{
			get
			{
				return _agentKey;
			}
			set
			{
				_agentKey = value;
			}
		}

		/// <summary>
		/// Read-only. A copy gets its messages by copying into this store rather than by replacing
		/// it.
		/// </summary>
		public MessageStore MitigationMessages
		{
			get
			{
				return _mitigations;
			}
		}

		/// <summary>
		/// Free text compared exactly by IsEquivalent and IsSameState. ModelDevice sets
		/// "Instrument" and ModelChassis sets "Chassis".
		/// </summary>
		public virtual string ElementType
		{
			get
			{
				return _elementType;
			}
			set
			{
				_elementType = value;
			}
		}
		
		/// <summary>
		/// VISA resource Name, see IOConfigElement base class for more info
		/// </summary>
		public virtual string VisaName
		{
			// NormalizeVisaKeys runs first so a subclass can rewrite _elementKey before it is
			// returned. In the shown code it does nothing, so the stored key comes back as it was
			// set.
			get
			{
				NormalizeVisaKeys();
				return _elementKey;
			}
			set
			{
				_elementKey = value;
			}
		}

		/// <summary>
		/// Property to place this element in the Warning bucket
		/// </summary>
		public virtual bool Warning
		{
			get
			{
				return _warning;
			}
			set
			{
				_warning = value;
			}
		}

		/// <summary>
		/// Why this element was placed in the "Warning" category,
		/// used to present mitigation dialog options and help
		/// </summary>
		public virtual string WarningReason
		{
			get
			{
				return _warningReason;
			}
			set
			{
				_warningReason = value;
			}
		}

		/// <summary>
		/// WarningReason with file and line numbers if the exception is not a friendly exception.
		/// This is the string that should be displayed in the UI for element warning messages.
		/// </summary>
		public virtual string AugmentedWarningReason
		{
			get
			{
				return WarningReason;
			}
		}

		/// <summary>
		/// Cumulative, prioritized, exclusive state gathering of all properties from this element.
		/// A calculated value derived from the boolean flags, determines
		/// color and meaning of visual representation of elements in the UI.
		/// </summary>
		public virtual Agilent.ACE2.SharedNames.ElementDisplayStateEnum DisplayState
		{
			// The first matching rule wins, in this order: Deleted, Disabled, ParentDisabled,
			// Fail, Warning, Verified, New, Unknown. For example, an element with both Failed and
			// Verified set shows Fail, and one whose parent is disabled shows ParentDisabled even
			// if it has failed.
			get
			{
				if (Deleted == true)
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.Deleted;
				if (Disabled == true)
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.Disabled;
				// parent disabled? icon must show that the element is disabled
				if ((Parent != null) && (Parent.Disabled == true))
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.ParentDisabled;

				if (Failed == true)
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.Fail;
				if (Warning == true)
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.Warning;

				if (Verified == true)
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.Verified;
				if (New == true)
					return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.New;
				
				// Reached only when none of the ranked flags is set and the parent, if any, is
				// enabled.
				return Agilent.ACE2.SharedNames.ElementDisplayStateEnum.Unknown;
			}
		}

		/// <summary>
		/// True if this element was created from data in the DB at startup, false if synthesized by ident processing
		/// </summary>
		public bool FromDataStore
		{
			get { return _fromDataStore; }
			set { _fromDataStore = value; }
		}

		/// <summary>
		/// When this element represents an elemented that is going to compared against or
		/// added to the best models, then store that fact when that element is sent for ident.
		/// </summary>
		public virtual bool StaticallyDefined
		{
			get
			{
				return _staticallyDefined;
			}
			set
			{
				_staticallyDefined = value;
			}
		}

		/// <summary>
		/// True if this element was created from data in the IO config store at startup, false if synthesized by ident processing
		/// </summary>
		public bool FromIviConfigStore
		{
			get { return _fromConfigStore; }
			set { _fromConfigStore = value; }
		}

		/// <summary>
		/// True if this element represents a real PXI backplane, false if the element is from VISA discovery data rather than actual
		/// PXI 2530 Enum.
		/// </summary>
		public bool PxiVerified
		{
			get { return _pxiVerified; }
			set { _pxiVerified = value; }
		}

		/// <summary>
		/// True if this element represents an MDNS-verified LAN device
		/// </summary>
		public bool MDNSVerified
		{
			get { return _mDNSVerified; }
			set { _mDNSVerified = value; }
		}

		/// <summary>
		/// The elementKey element of this elements parent - ParentNode reference
		/// value is GpibIo, VxiIo, LanIo(MDns), GenIo, etc (the parent must be an IOConfigIO)
		/// both for GPIB and VXI Classes.
		/// 
		/// No unique key for this element
		/// </summary>
		public string ParentId
		{
			get
			{
				return _parentHashKey;
			}
			set
			{
				_parentHashKey = value;
			}
		}

		/// <summary>
		/// The elementKey element of this elements parent - ParentNode reference
		/// value is GpibIo, PxiChassis, LanIo(MDns), GenIo, etc (the parent must be an IoConfigIo)
		/// both for GPIB and PXI Classes.
		/// 
		/// No unique key for this element
		/// </summary>
		public ModelElement Parent
		{
			get
			{
				return _parent;
			}
			set
			{
				_parent = value;
			}
		}

		/// <summary>
		/// No XML representation, only used by in-memory object tree. Set by UI!
		/// </summary>
		public bool Dirty
		{
			get { return _dirty; }
			set { _dirty = value; }
		}

		/// <summary>
		/// Hidden by the User.  Used with DisplayFilters to remove elements from the display.
		/// </summary>
		public bool Hidden
		{
			get { return _hidden; }
			set { _hidden = value; }
		}

		/// <summary>
		/// DeviceDiscoveryEnabled is an attribute of this element to allow the element to
		/// know whether discovery for its element should be enabled or disabled
		/// </summary>
		public bool DeviceDiscoveryEnabled
		{
			get { return _deviceDiscoveryEnabled; }
			set { _deviceDiscoveryEnabled = value; }
		}

		/// <summary>
		/// Disabled by the user.
		/// </summary>
		public bool Disabled
		{
			get { return _disabled; }
			set { _disabled = value; }
		}

		/// <summary>
		/// One of five Moore FSM state/outputs: Fail is the failure state, UI+CS
		/// will not interact with an element described as Failed.
		/// </summary>
		public bool Failed
		{
			get { return _failed; }
			set { _failed = value; }
		}

		/// <summary>
		/// Indicates that the element is slated for deletion by the user, but is not yet deleted
		/// </summary>
		public bool Deleted
		{
			get { return _deleted; }
			set { _deleted = value; }
		}

		/// <summary>
		/// Why this element was placed in the "Fail" category,
		/// used to present mitigation dialog options and help
		/// </summary>
		public string FailedReason
		{
			get
			{
				return _failedReason;
			}
			set
			{
				_failedReason = value;
			}
		}

		/// <summary>
		/// FailedReason with file and line numbers if the exception is not a friendly exception.
		/// This is the string that should be displayed in the UI for element failmessages.
		/// </summary>
		public virtual string AugmentedFailedReason
		{
			get
			{
				return FailedReason;
			}
		}

		/// <summary>
		/// One of five Moore FSM state/outputs: Verified is a collection of internal
		/// element states - IO Agents can indirectly set this elements' value by 
		/// Scan()-ing, Identify()-ing, or VerifyPass()-ing/VerifyFail()-ing at the appropriate
		/// time in the Core Server/IO Agent interaction cycle.
		/// </summary>
		public bool Verified
		{
			get { return _verified; }
			set { _verified = value; }
		}

		/// <summary>
		/// One of five Moore FSM state/outputs: New indicates that no COnfiguration
		/// data has been set for this element (possibly because the instrument
		/// has not been plugged in to the device yet).
		/// </summary>
		public bool New
		{
			get { return _new; }
			set { _new = value; }
		}

		/// <summary>
		/// User-chosen text describing this element.
		/// </summary>
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		/// <summary>
		/// IsReadOnly.  If a element has the IsReadOnly flag, it CS UI application cannot
		/// allow modification.
		/// </summary>
		public virtual bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// IsPXI.  True if this device is a pxi module
		/// </summary>
		public virtual bool IsPxi
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// IsVxi.  True if this device is a vxi module
		/// </summary>
		public virtual bool IsVxi
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The match ignores case using invariant culture, so "gpib0::9::instr" matches
		/// "GPIB0::9::INSTR". Reading VisaName may run a subclass's address builder.
		/// </summary>
		public virtual bool VisaNameMatches(string key)
		{
			if (key.Equals(VisaName, StringComparison.InvariantCultureIgnoreCase) == true)
				return true;
			return false;
		}

		/// <summary>
		/// Compares the other element's VisaName against this element's VisaName, using this
		/// element's override of the string overload.
		/// </summary>
		public virtual bool VisaNameMatches(ModelElement element)
		{
			return VisaNameMatches(element.VisaName);
		}
		
		/// <summary>
		/// Subclasses return false to keep the UI from clearing Warning.
		/// </summary>
		public virtual bool IsWarningClearable()
		{
			// by default, all elements allow the warning state to be set to false via the UI.
			return true;
		}

		/// <summary>
		/// Fuzzy comparison whether this element is the same as the input element
		/// 
		/// THIS FUNCTION COMPARES SPECIFIC MODEL ELEMENT TYPES!
		/// </summary>
		/// <param name="element">ModelElement</param>
		/// <returns></returns>
		public virtual bool IsEquivalent(ModelElement element)
		{
			// A null candidate is never equivalent.
			if (element == null)
			{
				return false;
			}
			bool tReturn = false;

			// All three must hold: a case-insensitive VisaName match, the same ElementType and the
			// same AgentName. Status flags and parents are ignored here.
			tReturn = element.VisaNameMatches(VisaName) &&
					ElementType == element.ElementType &&
                    AgentName == element.AgentName;
			return tReturn;
		}

		/// <summary>
		/// Exact state match between this element and another, including topology
		/// 
		/// THIS FUNCTION COMPARES SPECIFIC MODEL ELEMENT TYPES!
		/// </summary>
		/// <param name="element">ModelElement</param>
		/// <returns></returns>
		public virtual bool IsSameState(ModelElement element)
		{
			// treat nulls as different/equal in order to make the rest of the code work
			if (element == null)
			{
				// A null element is never in the same state, even though this element exists.
				return false;
			}
			bool tChildrenAreEqual = true;
			// The runtime type names must be identical, so a ModelDevice never matches a
			// ModelDeviceGpib. Dirty, New, Deleted, FromDataStore, the reasons and the mitigations
			// are not compared.
			bool tReturn = element != null &&
				this.GetType().ToString() == element.GetType().ToString() &&
				_description == element._description &&
				_hidden == element._hidden &&
				_disabled == element._disabled &&
				_failed == element._failed &&
				element.VisaNameMatches(VisaName) &&
				_verified == element._verified &&
				_warning == element._warning &&
				_activelyVerified == element._activelyVerified &&
				_pxiVerified == element._pxiVerified &&
				_elementType == element._elementType &&
				_deviceDiscoveryEnabled == element.DeviceDiscoveryEnabled &&
				_staticallyDefined == element.StaticallyDefined;

			// if both are NULL - they are the same because no children
			if (_parent == null && element.Parent == null)
			{
				// Two root elements have no ancestors to compare, so only the field test above
				// decides.
				tChildrenAreEqual = true;
			}
			// if one parent is NULL and the other is not, they are different
			else if (_parent != null)
			{
				// Recurses through the parent's own IsSameState override, so the whole ancestor
				// chain up to the root must match. If the other element has no parent, the null
				// check in the recursive call returns false.
				tChildrenAreEqual = _parent.IsSameState(element.Parent);
			}
			else // use the "Parent" accessor above, not the _Parent field.
			{
				// This element has no parent but the other has one, so the topologies differ.
				tChildrenAreEqual = false;
			}
			// The fields and the ancestor chain must both match. A field mismatch returns false
			// without regard to the parents.
			if (tReturn)
			{
				return tChildrenAreEqual;
			}
			return false;
		}

		public virtual bool ElementIsMyParent(ModelElement element)
		{
			// Matches this element's ParentId against the candidate's PersistentId, ignoring case.
			// The Parent reference plays no part.
			return element.PersistentId.Equals(ParentId, StringComparison.InvariantCultureIgnoreCase);
		}

		public virtual bool ElementIsMyChild(ModelElement element)
		{
			// The reverse of ElementIsMyParent: the candidate's ParentId must equal this element's
			// PersistentId, ignoring case.
			return element.ParentId.Equals(PersistentId, StringComparison.InvariantCultureIgnoreCase);
		}		

		/// <summary>
		/// Makes a copy of the element (or elementIo) whose CopyDataTo() method it invokes.  Useful for avoiding memory leaks. Save a copy
		/// in another array instead of keeping the original pointer.  Original instance stays in the CoreServer while a copy goes to an
		/// IO Agent or back to the user interface.
		/// </summary>
		/// <returns></returns>
		public virtual ModelElement MakeCopy()
		{
			// The base version always creates a plain ModelElement. Subclass CopyDataTo overrides
			// return early for a destination that is not their type, so only the base fields reach
			// this copy.
			ModelElement n = new ModelElement();
			CopyDataTo(n);
			return n;
		}

		/// <summary>
		/// Replicates the static attributes of this class member-by-member into another instance of a class.
		/// </summary>
		/// <param name="element"></param>
		public void CopyTo(ModelElement element)
		{
			// Public entry point to the protected copy chain. The virtual call runs the source's
			// most-derived CopyDataTo into an instance the caller already has.
			CopyDataTo(element);
		}

		/// <summary>
		/// Print this element and elements it contains -- Debug Only.
		/// </summary>
		public virtual string DumpString()
		{
			// Reading VisaName and DisplayState here runs their getters, including any subclass
			// address building.
			string strReturn = "IocElement:\n" +
				"   HashKey = " + VisaName + "\n" +
				"   ParentHashKey = " + ParentId + "\n" +
				"   Dirty = " + Dirty.ToString() + "\n" +
				"   Disabled = " + Disabled.ToString() + "\n" +
				"   Failed = " + Failed.ToString() + "\n" +
				"   Verified = " + Verified.ToString() + "\n" +
				"   New = " + New.ToString() + "\n" +
				"   Description = " + Description + "\n" +
				"   FailedReason = " + FailedReason + "\n" +
				"   DisplayState = " + this.DisplayState + "\n"
				;
			return strReturn;
		}

		/// <summary>
		/// Override the normal .ToString() method.
		/// 
		/// If we have a VISA Name, use that, otherwise use the GUID
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// For example, an element with an empty VisaName prints as its GUID.
			if (VisaName.Length > 0)
			{
				return VisaName;
			}
			else
			{
				return PersistentId;
			}
		}

		/// <summary>
		/// Override this method to provide custom (synthesized) VISA 1.1-compliant resource Names.
		/// </summary>
		protected virtual void NormalizeVisaKeys()
		{

		}


		/// <summary>
		/// Copy the values of this instance data -- from subclass and including superclass -- into a different instance of that element subclass.
		/// This method is called by Element.CopyData() and must be open for override in order to copy values into the appropriate subclass.
		/// IMPORTANT: when you add instance data members to the Element class or any subclass of that class or the subclass hierarchy,
		/// you MUST update these methods in at least the base Element class *and* the appropriate subclass (innermost or through-the-middle) that
		/// your new instance data exists in. Failure to do so will lead to an incomplete copy operation at best, and at worst, a crash.
		/// ** When in doubt, override** 
		/// The root of Element's edit + undo system.
		/// </summary>
		protected virtual void CopyDataTo(ModelElement element)
		{
			// The identity, parent id and status flags are copied, so the destination also takes
			// over the source's PersistentId and compares Equal to it.
			element._agentKey = _agentKey;
			element._persistentId = _persistentId;
            element._elementKey = _elementKey;
            element._parentHashKey = _parentHashKey;
			element._dirty = _dirty;
			element._hidden = _hidden;
			element._disabled = _disabled;
			element._deleted = _deleted;
			element._warning = _warning;
			element._failed = _failed;
			element._verified = _verified;
			element._new = _new;
			element._fromDataStore = _fromDataStore;
			element._activelyVerified = _activelyVerified;
			element._fromConfigStore = _fromConfigStore;
			element._pxiVerified = _pxiVerified;
			element._mDNSVerified = _mDNSVerified;
            element._friendlyName = _friendlyName;
            element._explicitName = _explicitName;
            element._description = _description;
            element._discoverySources = _discoverySources;
            element._failedReason = _failedReason;
			element._warningReason = _warningReason;
			// Only the reference is copied. The parent object is shared with the source, not
			// duplicated.
			element._parent = _parent;
			element._staticallyDefined = _staticallyDefined;
			element._elementType = _elementType;
			element._deviceDiscoveryEnabled = _deviceDiscoveryEnabled;
			element._staticallyDefined = _staticallyDefined;
			// Copies mitigation entries into the destination's own store, which was created in its
			// constructor.
			_mitigations.CopyDataTo(element.MitigationMessages);
        }

		#region IEquatable<Element> Members

		/// <summary>
		/// Two elements are equal when their PersistentIds match, for example an original and its
		/// MakeCopy. Otherwise they are equal when this element's IsEquivalent override accepts the
		/// other.
		/// </summary>
		public bool Equals(ModelElement other)
		{
			bool retval = false;
			if (PersistentId == other.PersistentId)
				retval = true;
			else if (IsEquivalent(other))
				retval = true;

			return retval;
		}

		#endregion
	} // class ModelElement

	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Device
	/// 
	/// Inherits from Element; provides support for: model, serial number maker,
	/// and serial number.
	/// </summary>
	public class ModelDevice : ModelElement
    {
        /// <summary>
        /// Copied field by field in CopyDataTo and compared in IsSameState through AutoAddAlias.
        /// </summary>
        private bool _autoAddAlias = false;
        private string _siclAddress = string.Empty;

        string _manufacturer = string.Empty;
		string _model = string.Empty;
		string _serialNumber = string.Empty;
		private string _defaultAliasBase = string.Empty;


		/// <summary>
		/// cached string for the unique instrument key
		/// </summary>
		string _cachedInstrumentKey = string.Empty;

        /// <summary>
        /// Constructs an empty Device.
        /// </summary>
        public ModelDevice() : base()
		{
			// Each of these assignments goes through a setter that clears the key cache.
			// FavoriteConnection defaults to true.
			Manufacturer = string.Empty;
			ModelNumber = string.Empty;
			SerialNumber = string.Empty;
			FirmwareRevision = string.Empty;
			AutoIdentify = false;
			IsManuallyVerify = false;
			FavoriteConnection = true;
			ElementType = "Instrument";
		}

		/// <summary>
		/// No-op in this class: reads return empty and writes are discarded. ModelDeviceGpib
		/// overrides both of these properties with stored values.
		/// </summary>
		public virtual string LastKnownParentVisaName
		{
			get { return string.Empty; }
			set { /* default no-op */ }
		}

		public virtual string LastKnownParentSiclInterfaceId
		{
			get { return string.Empty; }
			set { /* default no-op */ }
		}

		/// <summary>
		/// iDefinitions contain data that help fill out a GPIB 488.2 compliant address.
		/// Ex. Instrument at iFQDN 'hp35660a' iDefinition, GPIB interface 7, device address #9   means ::9 is the GPIB SICL ID portion of the VISA
		/// resource Name for the hp35660a instrument whose iFQDN or IP address is 'hp35660a'.
		/// 
		/// E.G. A VISA resource Name could be GPIB0::9::INSTR for the same interface, instrument from above.  
		/// </summary>
		public virtual string SiclAddress
        {
            get
            {
                return _siclAddress;
            }
            set
            {
                _siclAddress = value;
            }
        }

        /// <summary>
        /// True when an alias is to be added automatically for this device.
        /// </summary>
        public virtual bool AutoAddAlias
        {
            get
            {
                return _autoAddAlias;
            }
            set
            {
                _autoAddAlias = value;
            }
        }
		
        /// <summary>
        /// HasCustomUIProgram.  If a device has the HasCustomUIProgram flag, it has a program id that we can get.
        /// </summary>
        public virtual bool HasCustomUIProgram
        {
            get
            {
                return false;
            }
        }

        public bool ParentIsDisabled
        {
            get
            {
                // A device with no parent is never treated as having a disabled parent.
                if (Parent == null)
                {
                    return false;
                }
                return Parent.Disabled;
            }
        }

        public virtual string Manufacturer
		{
			get
			{
				return _manufacturer;
			}

			set
			{
				_manufacturer = value;
				// Clears the cached InstrumentKey so the next read computes it from the new value.
				// ModelNumber and SerialNumber do the same.
				InvalidateInstrumentKey();
			}
		}

		public virtual string ModelNumber
		{
			get
			{
				return _model;
			}

			set
			{
				_model = value;
				InvalidateInstrumentKey();
			}
		}

		public virtual string SerialNumber
		{
			get
			{
				return _serialNumber;
			}

			set
			{
				_serialNumber = value;
				InvalidateInstrumentKey();
			}
		}

		public virtual string FirmwareRevision
		{
			get;
            set;
		}

		/// <summary>
		/// InstrumentKey is the string that has been calculated at the time of verification based
		/// on the identification code returned from IDN?, PAGE?, or from just the VISA resource string information.
		/// </summary>
		public virtual string InstrumentKey
		{
			get
			{
				// have we calculated the cached value yet?
				if (_cachedInstrumentKey.Length > 0)
				{
					return _cachedInstrumentKey;
				}

				// The serial is trimmed and lowercased before use, so " ABC12 " and "abc12"
				// produce the same key.
				string iSerialNumber = SerialNumber.Trim().ToLowerInvariant();
				// is the serial number the empty string? If so, generate a new GUID
				if (iSerialNumber.Length == 0)
				{
					// A device with no serial gets a GUID as its serial.
					iSerialNumber = System.Guid.NewGuid().ToString();
					// Assigning through the setter stores the GUID permanently, so later reads and
					// copies reuse the same serial and produce the same key.
					SerialNumber = iSerialNumber;
				}
				// we don't have the cached value yet - calculate it now and save the value
				string instrumentKey = CommonUtilities.InstrumentId.GenerateInstrumentId(Manufacturer, ModelNumber, iSerialNumber, PersistentId);
				
				// Cached until Manufacturer, ModelNumber or SerialNumber is set again.
				// PersistentId is also an input to GenerateInstrumentId, but changing it does not
				// clear the cache.
				_cachedInstrumentKey = instrumentKey;
				return instrumentKey;
			}
		}

		public virtual int ChassisNumber
		{
			// -1 means no chassis. ModelChassis overrides this with a stored value.
			get { return -1; }
			set { /* do nothing, overridden in subclasses */ }
		}

		public virtual int SlotNumber
		{
			get { return -1; }
			set { /* do nothing, overridden in subclasses */ }
		}

		public virtual bool AutoIdentify { get; set; }

		public virtual bool FavoriteConnection { get; set; }

		public virtual bool IsManuallyVerify { get; set; }

		/// <summary>
		/// DefaultAliasBase.  If the element has an auto-added alias, then this is a string.
		/// </summary>
		public virtual string DefaultAliasBase
		{
			get
			{
				return _defaultAliasBase;
			}
		}

		/// <summary>
		/// Override this method to provide custom (synthesized) VISA 1.1-compliant resource Names.
		/// </summary>
		protected override void NormalizeVisaKeys()
		{
			// Let the base class do its thing
			base.NormalizeVisaKeys();
		}
		
		/// <summary>
		/// Requires the element-level match (VisaName, ElementType, AgentName) and equal
		/// InstrumentKeys. Reading InstrumentKey can assign a GUID serial to either device when its
		/// serial is empty.
		/// </summary>
		public override bool IsEquivalent(ModelElement element)
		{
			bool tEquivalentDeviceType = base.IsEquivalent(element);
			bool tReturn = false;
			ModelDevice iDevice = element as ModelDevice;
			if (iDevice != null)
			{
				// Only another ModelDevice can match. For any other type the result stays false.
				tReturn = this.InstrumentKey == iDevice.InstrumentKey;
			}
			if (tEquivalentDeviceType)
			{
				return tReturn;
			}
			return false;
		}

		public override bool IsSameState(ModelElement element)
		{
			// The element-level state includes the ancestor chain. SiclAddress is compared next,
			// and a subclass may compute it from the parent.
			bool tEquivalentType = base.IsSameState(element);
			ModelDevice iDevice = element as ModelDevice;
            bool tReturn = (iDevice != null) &&
                Manufacturer == iDevice.Manufacturer &&
                ModelNumber == iDevice.ModelNumber &&
				SerialNumber == iDevice.SerialNumber &&
                FirmwareRevision == iDevice.FirmwareRevision &&
                AutoIdentify == iDevice.AutoIdentify &&
                FavoriteConnection == iDevice.FavoriteConnection &&
                SiclAddress == iDevice.SiclAddress &&
                AutoAddAlias == iDevice.AutoAddAlias;

            if (tEquivalentType)
            {
                return tReturn;
            }
			return false;
		}

		/// <summary>
		/// Runs the base copy first, so PersistentId is already in place when the setters below
		/// clear the destination's key cache.
		/// </summary>
		protected override void CopyDataTo(ModelElement element)
		{
			// Let the base class do its thing
			base.CopyDataTo(element);

			// Only update the subclass data if we're copying to a device
			ModelDevice deviceDestination = element as ModelDevice;
			if (deviceDestination == null)
			{
				// When the destination is a plain ModelElement, only the base fields are copied.
				return;
			}

            deviceDestination._autoAddAlias = _autoAddAlias;
            // Setting through the properties clears the destination's cached InstrumentKey, so it
            // is computed again from the copied values.
            deviceDestination.Manufacturer = Manufacturer;
            deviceDestination.ModelNumber = ModelNumber;
			deviceDestination.SerialNumber = SerialNumber;
			deviceDestination.FirmwareRevision = FirmwareRevision;
			deviceDestination.AutoIdentify = AutoIdentify;
			// On a plain ModelDevice these are no-ops on both sides. They carry a value only
			// between ModelDeviceGpib instances.
			deviceDestination.LastKnownParentVisaName = LastKnownParentVisaName;
			deviceDestination.LastKnownParentSiclInterfaceId = LastKnownParentSiclInterfaceId;
			deviceDestination.FavoriteConnection = FavoriteConnection;
			deviceDestination.SiclAddress = SiclAddress;
			deviceDestination.IsManuallyVerify = IsManuallyVerify;
		}

		private void InvalidateInstrumentKey()
		{
			_cachedInstrumentKey = string.Empty;
		}

		public override string ToString()
        {
            // Unlike the base ToString, this never falls back to PersistentId, so it can return an
            // empty string.
            return VisaName;
        }
    } // class Device

	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Chassis
	/// 
	/// This is the primary object which contains the complete IOConfig data set
	/// representing a chassis in the COMM(x) sense.
	/// </summary>
	public class ModelChassis : ModelDevice {

        /// <summary>
        /// Separates the controller address from the shelf manager address in RawControllerAddress,
        /// as in "controller+shelf".
        /// </summary>
        private const char CompoundAddressInfoDelimiter = '+';

        int _numSlots = 0;
		int _chassisNumber = 0;
		string _chassisSftPath = string.Empty;
		string _chassisTechnology = string.Empty;
		int _chassisType;
		int _isDeletable;
		int _parentNum = -1;
		string _slotList = string.Empty;
		string _triggerBusList = string.Empty;
		string _triggerSlotList = string.Empty;
		string _controllerAddress = string.Empty;	// GPIB primary address of VXI/PXI0::CONTROLLER
		string _mACAddress = string.Empty;
		/// <summary>
		/// Starts at 1, but the constructor sets IsAgilentChassis to 0, so a new chassis reads 0.
		/// </summary>
		int _isAgilentChassis = 1;
		string _pciBusSegmentList = string.Empty;
		string _pciBusNumberList = string.Empty;

        /// <summary>
        /// CHASSIS() constructor
        /// </summary>
        public ModelChassis()
        {
			// Every chassis is bound to the PXI agent's id, and that id takes part in
			// IsEquivalent.
			AgentName = IoAgents.IoAgentPxi.IoAgentModulePxi.GetAgentId();
			ElementType = "Chassis";
			// First zero out the string values
			ControllerAddress = string.Empty;
			ShelfManagerAddress = string.Empty;
			ChassisNumber = -1;
			NumberOfSlots = -1;
			SfpPath = string.Empty;
			ChassisType = 0;
			ParentNum = -1;
			SlotList = string.Empty;
			TriggerBusList = string.Empty;
			TriggerSlotList = string.Empty;
			// Assigning an empty raw address also clears ControllerAddress and
			// ShelfManagerAddress.
			RawControllerAddress = string.Empty;
			PciBusNumberList = string.Empty;
			PciBusSegmentList = string.Empty;
			MACAddress = string.Empty;

			IsAgilentChassis = 0;
			Deletable = 0;
        }

		/// <summary>
		/// Only the getter is overridden. The inherited setter writes _elementKey, but this getter
		/// ignores it and always rebuilds the address from the parent and ChassisNumber.
		/// </summary>
		public override string VisaName
		{
			get { return BuildVisaAddress(); }
		}

		public override bool HasCustomUIProgram
		{
			get { return true; }
		}

		public override bool IsEquivalent(ModelElement element)
		{
			// The device-level test runs first. Through InstrumentKey it can give an empty
			// SerialNumber a generated GUID, and that affects the serial comparison below.
			bool tAreElementsEquivalentTypes = base.IsEquivalent(element);
			bool tReturn = false;
			ModelChassis iChassis = element as ModelChassis;
			if (iChassis != null)
			{
                // Besides type, maker and model, the chassis needs one of two proofs: equal
                // non-empty serial numbers, or equal non-empty PCI bus number lists. For example,
                // two chassis with empty serials and PciBusNumberList "3,4" on both pass the
                // second test.
                tReturn = ChassisType == iChassis.ChassisType &&
					Manufacturer == iChassis.Manufacturer &&
					ModelNumber == iChassis.ModelNumber &&
					((SerialNumber != string.Empty && SerialNumber == iChassis.SerialNumber) ||
						(PciBusNumberList.Length > 0 && PciBusNumberList == iChassis.PciBusNumberList));
			}
			if (tAreElementsEquivalentTypes)
			{
				return tReturn;
			}
			return false;
		}

		public override bool IsSameState(ModelElement element)
		{
			// Device-level state, including the ancestor chain, must match. Below, equivalence
			// must hold again along with the chassis numbering and SFP path.
			bool tAreElementsEquivalentTypes = base.IsSameState(element);
			bool tReturn = false;
			ModelChassis iChassis = element as ModelChassis;
			if (iChassis != null)
			{
				// matches() - same element level
				tReturn = IsEquivalent(element) &&
					ChassisNumber == iChassis.ChassisNumber &&
					ParentNum == iChassis.ParentNum &&
					SfpPath == iChassis.SfpPath &&
					ChassisTechnology == iChassis.ChassisTechnology;
			}
			if (tAreElementsEquivalentTypes)
			{
				return tReturn;
			}
			return false;
		}

		/// <summary>
		/// Makes a copy of the element (or elementIo) whose CopyDataTo() method it invokes.  Useful for avoiding memory leaks. Save a copy
		/// in another array instead of keeping the original pointer.  Original instance stays in the CoreServer while a copy goes to an
		/// IO Agent or back to the user interface.
		/// </summary>
		/// <returns></returns>
		public override ModelElement MakeCopy()
		{
			// Creates a ModelChassis so that every CopyDataTo level, down to the chassis fields,
			// applies.
			ModelChassis n = new ModelChassis();
			CopyDataTo(n);
			return n;
		}

		protected override void CopyDataTo(ModelElement element)
		{
			// Let the base class do its thing
			base.CopyDataTo(element);

			// Only update the subclass data if we're copying to a chassis
			ModelChassis chassis = element as ModelChassis;
			if (chassis == null)
			{
				return;
			}
			chassis.ControllerAddress = ControllerAddress;
			chassis.ShelfManagerAddress = ShelfManagerAddress;
			// Assigned after ControllerAddress and ShelfManagerAddress, so the copy's two
			// addresses end up derived from the raw string. An empty raw string clears them.
			chassis.RawControllerAddress = RawControllerAddress;
			chassis.ChassisNumber = ChassisNumber;
	        chassis.NumberOfSlots = NumberOfSlots;
			chassis.SfpPath = SfpPath;
			chassis.ChassisType = ChassisType;
			chassis.ParentNum = ParentNum;
			chassis.SlotList = SlotList;
			chassis.TriggerBusList = TriggerBusList;
			chassis.TriggerSlotList = TriggerSlotList;
	        chassis.PciBusNumberList = PciBusNumberList;
			chassis.PciBusSegmentList = PciBusSegmentList;
			chassis.MACAddress = MACAddress;
			chassis.IsAgilentChassis = IsAgilentChassis;
	        chassis.Deletable = Deletable;
        } // CopyData()

		/// <summary>
		/// Device chassisNumber - chassisNum column vx VisaName()
		/// </summary>
		public override int ChassisNumber { get { return _chassisNumber; } set { _chassisNumber = value; } }

		public int NumberOfSlots { get { return _numSlots; } set { _numSlots = value; } }
		public string SfpPath { get { return _chassisSftPath; } set { _chassisSftPath = value; } }
		public string ChassisTechnology
		{
			get
			{
				// Derived only from ChassisType: 1 gives "PXI-1", 2 gives "PXI", 3 gives "AXIe",
				// and any other value gives an empty string. The setter's stored value is not read
				// here.
				if (ChassisType == 1)
					return "PXI-1";
				else if (ChassisType == 2)
					return "PXI";
				else if (ChassisType == 3)
					return "AXIe";
				else
					return string.Empty;
			}
			set { _chassisTechnology = value; }
		}
		public int ChassisType { get { return _chassisType; } set { _chassisType = value; } }
		public int ParentNum { get { return _parentNum; } set { _parentNum = value; } }
		public string SlotList { get { return _slotList; } set { _slotList = value; } }

		public string TriggerBusList { get { return _triggerBusList; } set { _triggerBusList = value; } }
		public string TriggerSlotList { get { return _triggerSlotList; } set { _triggerSlotList = value; } }
		public string RawControllerAddress 
		{ 
			get { return _controllerAddress; } 
			set 
			{
				// parse out the pxi controller address from the shelf manager
				_controllerAddress = value;
				// Null or empty input clears both derived addresses and stores the raw value as
				// given.
				if (string.IsNullOrEmpty(_controllerAddress))
				{
					ControllerAddress = string.Empty;
					ShelfManagerAddress = string.Empty;
					return;
				}
				string[] addresses = _controllerAddress.Split(new char[] { CompoundAddressInfoDelimiter });
				if (addresses.Length >= 2)
				{
					ShelfManagerAddress = addresses[1];
				}
				if (addresses.Length >= 1)
				{
					ControllerAddress = addresses[0];
				}
			}
		}

		/// <summary>
		/// Device chassisAddress - controllerAddress column vx VisaName()
		/// </summary>
		public string ControllerAddress { get; set; }
		public string ShelfManagerAddress { get; set; }
		public string MACAddress { get { return _mACAddress; } set { _mACAddress = value; } }
		public string PciBusNumberList { get { return _pciBusNumberList; } set { _pciBusNumberList = value; } }
		public string PciBusSegmentList { get { return _pciBusSegmentList; } set { _pciBusSegmentList = value; } }
		public int IsAgilentChassis { get { return _isAgilentChassis; } set { _isAgilentChassis = value; } }
		public int Deletable { get { return _isDeletable; } set { _isDeletable = value; } }

		/// <summary>
		/// Build the VISA backplane address of this chassis from its parent PXI interface.
		/// </summary>
		/// <returns></returns>
		private string BuildVisaAddress()
		{
			string returnVisaAddress = string.Empty;
            // Only a PXI interface parent yields an address. Any other parent, or none, gives an
            // empty VisaName.
            ModelInterfacePxi PiParent = this.Parent as ModelInterfacePxi;
            if (PiParent != null)
            {
                // For example, parent interface "PXI0" and ChassisNumber 1 give
                // "PXI0::1::BACKPLANE".
                returnVisaAddress = string.Format("{0}::{1}::BACKPLANE", PiParent.VisaInterfaceId, ChassisNumber.ToString());
            }
            return returnVisaAddress;
		}
	}

	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// GPIB Device
	/// 
	/// Inherits from Device; addressed by primary and secondary GPIB address
	/// on its parent interface.
	/// </summary>
	public class ModelDeviceGpib : ModelDevice
    {
        /// <summary>
        /// A SecondaryAddress equal to this value leaves the secondary part out of both the SICL
        /// and VISA addresses.
        /// </summary>
        private const int NoAddress = -1;
        /// <summary>
        /// Construct an empty IocElement.
        /// </summary>
        public ModelDeviceGpib(string agentName)
        {
			// The agent name comes from the caller. MakeCopy passes the source's name.
			AgentName = agentName;
            PrimaryAddress = NoAddress;
            SecondaryAddress = NoAddress;
            OpenSessionCount = 0;
            AutoIdentify = true;
            LastKnownParentVisaName = string.Empty;
            LastKnownParentSiclInterfaceId = string.Empty;
            IdnFailCount = 0;
            FavoriteConnection = true;
        }

		public int PrimaryAddress { get; set; }
		public int SecondaryAddress { get; set; }
        /// <summary>
        /// Copied by CopyDataTo but not compared by IsSameState.
        /// </summary>
        public int OpenSessionCount { get; set; }
        public virtual int IdnFailCount { get; set; }

		public override string VisaName
		{
			get
			{
				// Each read rebuilds the address and stores it in _elementKey before the base
				// getter returns it. For example, parent "GPIB0" with PrimaryAddress 9 gives
				// "GPIB0::9::INSTR", and with SecondaryAddress 2 it gives "GPIB0::9::2::INSTR".
				base.VisaName = BuildVisaAddress();
				return base.VisaName;
			}
		}

        public override string SiclAddress
        {
            get
            {
                // Always computed from the parent interface. The inherited setter writes a field
                // this getter never reads.
                return BuildSiclAddress();
            }
        }

        public override string LastKnownParentVisaName { get; set; }

        public override string LastKnownParentSiclInterfaceId { get; set; }

        public override bool IsEquivalent(ModelElement element)
        {
			bool tEquivalentDeviceType = true;
			bool tReturn = false;
			ModelDeviceGpib iDevice = element as ModelDeviceGpib;
			// If either parent is not a ModelInterface, the interface check below is skipped and
			// the addresses alone decide.
			ModelInterface iModelInterface = Parent as ModelInterface;
			ModelInterface iOtherModelInterface = element.Parent as ModelInterface;
			tReturn = iDevice != null &&
					PrimaryAddress == iDevice.PrimaryAddress &&
					SecondaryAddress == iDevice.SecondaryAddress &&
					(iModelInterface == null || iOtherModelInterface == null || iModelInterface.VisaInterfaceId == iOtherModelInterface.VisaInterfaceId);
			// tEquivalentDeviceType stays true, so the result is the address test alone. The base
			// checks of VisaName, ElementType, AgentName and InstrumentKey are not consulted.
			if (tEquivalentDeviceType)
	        {
		        return tReturn;
	        }
	        return false;
        }

        public override bool IsSameState(ModelElement element)
        {
			bool tEquivalentDeviceType = base.IsSameState(element);
			bool tReturn = false;
			ModelDeviceGpib iDevice = element as ModelDeviceGpib;
			// OpenSessionCount is left out, so devices that differ only in open sessions are in
			// the same state.
			tReturn = iDevice != null &&
					PrimaryAddress == iDevice.PrimaryAddress &&
					SecondaryAddress == iDevice.SecondaryAddress &&
					LastKnownParentVisaName == iDevice.LastKnownParentVisaName &&
					LastKnownParentSiclInterfaceId == iDevice.LastKnownParentSiclInterfaceId &&
					IdnFailCount == iDevice.IdnFailCount;
			if (tEquivalentDeviceType)
	        {
		        return tReturn;
	        }
	        return false;
        }

        /// <summary>
        /// Makes a copy of the element (or elementIo) whose CopyDataTo() method it invokes.  Useful for avoiding memory leaks. Save a copy
        /// in another array instead of keeping the original pointer.  Original instance stays in the CoreServer while a copy goes to an
        /// IO Agent or back to the user interface.
        /// </summary>
        /// <returns></returns>
        public override ModelElement MakeCopy()
        {
            // Creates a ModelDeviceGpib so that the device-level and GPIB-level copies both apply.
            ModelDeviceGpib n = new ModelDeviceGpib(AgentName);
            CopyDataTo(n);
            return n;
        }

        protected override void CopyDataTo(ModelElement element)
        {
			// Let the base class do its thing
			base.CopyDataTo(element);

			// Only update the subclass data if we're copying to a GPIB IO
			ModelDeviceGpib gpib = element as ModelDeviceGpib;
			if (gpib == null)
			{
				return;
			}
            gpib.PrimaryAddress = PrimaryAddress;
            gpib.SecondaryAddress = SecondaryAddress;
            gpib.OpenSessionCount = OpenSessionCount;
			gpib.IdnFailCount = IdnFailCount;
        }

        /// <summary>
        /// Build a SICL style address of the form: GPIB1,2,10
        /// </summary>
        /// <returns></returns>
		private string BuildSiclAddress()
        {
			string returnSiclAddress = string.Empty;

			ModelInterface iModelInterface = Parent as ModelInterface;
			if (iModelInterface != null)
			{
				// For example, interface "GPIB1" with PrimaryAddress 2 gives "GPIB1,2", and with
				// SecondaryAddress 10 it gives "GPIB1,2,10". With no ModelInterface parent the
				// result is empty.
				if (SecondaryAddress == NoAddress)
					returnSiclAddress = string.Format("{0},{1}", iModelInterface.SiclInterfaceId, PrimaryAddress);
				else
					returnSiclAddress = string.Format("{0},{1},{2}", iModelInterface.SiclInterfaceId, PrimaryAddress, SecondaryAddress);
			}
			return returnSiclAddress;
        }

        /// <summary>
		/// Build a VISA-compatible address based on known members
        /// </summary>
        /// <returns></returns>
        private string BuildVisaAddress()
        {
			string returnVisaAddress = string.Empty;

			// Same parent rule as the SICL builder. Without a ModelInterface parent, VisaName
			// becomes an empty string.
			ModelInterface iModelInterface = Parent as ModelInterface;
			if (iModelInterface != null)
			{
				if (SecondaryAddress == NoAddress)
					returnVisaAddress = string.Format("{0}::{1}::INSTR", iModelInterface.VisaInterfaceId, PrimaryAddress);
				else
					returnVisaAddress = string.Format("{0}::{1}::{2}::INSTR", iModelInterface.VisaInterfaceId, PrimaryAddress, SecondaryAddress);
			}
			return returnVisaAddress;
        }
    }

	/// <summary>
	/// An equality comparer that treats two ModelElement instances as equal when the first
	/// argument's IsEquivalent accepts the second.
	/// </summary>
	class ModelElementIsEquivalentComparer : IEqualityComparer<ModelElement> 
	{
		#region IEqualityComparer<ModelElement> Members
		/// <summary>
		/// Test return true if elements are not mixed nulls and either are same object instance or are considered equal.
		/// </summary>
		public bool Equals(ModelElement x, ModelElement y) 
		{
			if (ReferenceEquals(x, y))
			{
				// Covers both a single instance passed twice and two null references.
				return true;
			}
			
			if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
			{
				return false;
			}

			// The first argument's override decides, so swapping arguments of different element
			// types can change the result.
			bool rv = x.IsEquivalent(y);
			return rv;
		}

		/// <summary>
		/// Returns the element's hash code, or zero when the reference is null.
		/// </summary>
		public int GetHashCode(ModelElement element) 
		{
			int rv = 0;
			if (element != null)
			{
				rv = element.GetHashCode();
			}
			return rv;
		}
		#endregion
	};
}
