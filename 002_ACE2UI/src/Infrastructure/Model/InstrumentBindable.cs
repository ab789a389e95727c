/*
 * Wraps an instrument's descriptive fields as bindable properties and raises PropertyChanged on
 * each set so WPF views refresh. The constructor copies values from an Instrument. The Visibility
 * and bool properties are recomputed from those fields on every read, and they refresh whenever a
 * whole-object notification is raised. The thumbnail loads lazily on its first read: a placeholder
 * bitmap is returned at once, and if an image URL is set, an InstrumentImageCache starts a fetch.
 * When the fetch completes, a queued callback swaps in the cached image and announces Thumbnail
 * and HasImage.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using ACE2_UI.Utilities;
using ACE2_UI.Model;
using Agilent.ACE2.SharedNames;
using System.IO.IsolatedStorage;
using System.Windows.Controls;

namespace ACE2_UI.Infrastructure.Model
{
    public class InstrumentBindable : INotifyPropertyChanged
    {
        #region fields

        private string _id = string.Empty;
        private string _manufacturer = string.Empty;
        private string _model = string.Empty;
        private string _serialNumber = string.Empty;
        private string _firmware = string.Empty;
        private string _description = string.Empty;
        private string _instrumentType = string.Empty;
        private string _address = string.Empty;
        /// <summary>
        /// The setter of AdditionalAddressCount keeps this at zero or above.
        /// </summary>
        private int _additionalAddresses;
        private string _agilentUrl = string.Empty;
        private string _fullImageUrl = string.Empty;
        private BitmapImage _thumbnail;
        /// <summary>
        /// Set at the start of LoadThumbnail so that repeated Thumbnail reads start only one fetch
        /// per instance.
        /// </summary>
        private bool _thumbnailLoaded;

        /// <summary>
        /// Created on the first thumbnail load and reused for the life of this object.
        /// </summary>
        private InstrumentImageCache _imageCache;

        private Agilent.ACE2.SharedNames.FavoriteValue _displayedFavoriteSetting;

        private List<string> _visaAddresses = new List<string>();

        private string _statusImagePath = string.Empty;

        /// <summary>
        /// Serves both as the placeholder picture and as the marker that HasImage compares against
        /// to tell "no real image" from a fetched one.
        /// </summary>
        private Uri _blankImage = new Uri("/ACE2-UI;component/StandardImages/InstrumentImages/BlankInstrumentImage.png", UriKind.RelativeOrAbsolute);
        #endregion
        #region ctors

        public InstrumentBindable()
        {
        }

        /// <summary>
        /// Creates a bindable copy of an instrument.
        /// </summary>
        public InstrumentBindable(Instrument i)
            : this()
        {
            // A null instrument leaves every field at its default: empty strings and no favourite
            // value.
            if (i != null)
            {
                Id = i.Id;
                Manufacturer = i.Manufacturer;
                Model = i.Model;
                SerialNumber = i.SerialNumber;
                FirmwareVersion = i.Firmware;
                Description = i.Description;
                InstrumentType = i.InstrumentType;
                // Setting this before anything reads Thumbnail lets the first lazy load see the
                // URL and start a fetch.
                FullImageUrl = i.FullImageUrl;
                AgilentUrl = i.AgilentUrl;
                DisplayedFavoriteSetting = i.FavoriteSetting;
            }
        }

        #endregion
        #region public

        public string Id
        {
            get { return _id; }
            set { _id = value; OnNotifyPropertyChanged("Id"); }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set { _manufacturer = value; OnNotifyPropertyChanged("Manufacturer"); }
        }

        public string Model
        {
            get { return _model; }
            set { _model = value; OnNotifyPropertyChanged("Model"); }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; OnNotifyPropertyChanged("SerialNumber"); }
        }

        public string FirmwareVersion
        {
            get { return _firmware; }
            set { _firmware = value; OnNotifyPropertyChanged("FirmwareVersion"); }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                // Null becomes an empty string, so the getter never returns null.
                if (value == null)
                {
                    _description = string.Empty;
                }
                else
                {
                    _description = value;
                }
                OnNotifyPropertyChanged("Description");
            }
        }

        public string InstrumentType
        {
            get { return _instrumentType; }
            set
            {
                if (value == null)
                {
                    _instrumentType = string.Empty;
                }
                else
                {
                    _instrumentType = value;
                }
                OnNotifyPropertyChanged("InstrumentType");
            }
        }

        public string VisaAddress
        {
            get { return _address; }
            set { _address = value; OnNotifyPropertyChanged("VisaAddress"); }
        }

        public int AdditionalAddressCount
        {
            get { return _additionalAddresses; }
            set
            {
                _additionalAddresses = value;
                // Negative counts are clamped, so a value of -3 is stored as 0 and
                // HasAdditionalAddresses reads Collapsed.
                if (_additionalAddresses < 0)
                {
                    _additionalAddresses = 0;
                }
                // An empty property name tells WPF bindings that every property changed, which
                // also refreshes the derived HasAdditionalAddresses.
                OnNotifyPropertyChanged("");
            }
        }

        public string AgilentUrl
        {
            get { return _agilentUrl; }
            set
            {
                // String inequality here is an ordinal value comparison, so assigning an equal
                // string raises no event.
                if (_agilentUrl != value)
                {
                    _agilentUrl = value;
                    OnNotifyPropertyChanged("AgilentUrl");
                }
            }
        }

        public string FullImageUrl
        {
            get { return _fullImageUrl; }
            set
            {
                if (_fullImageUrl != value)
                {
                    _fullImageUrl = value;
                    // Raises a change for every property; _thumbnailLoaded is not reset, so a
                    // thumbnail that has already loaded is not fetched again.
                    OnNotifyPropertyChanged("");
                }
            }
        }

        public BitmapImage Thumbnail
        {
            get
            {
                // The first read triggers the load and gets the placeholder; a later Thumbnail
                // change notification makes bindings read the fetched image.
                if (!_thumbnailLoaded)
                {
                    LoadThumbnail();
                }
                return _thumbnail;
            }
            set
            {
                if (_thumbnail != value)
                {
                    _thumbnail = value;
                    OnNotifyPropertyChanged("Thumbnail");
                }
            }
        }

        public bool HasModel
        {
            get { return !string.IsNullOrEmpty(Model); }
        }

        public bool HasManufacturer
        {
            get { return !string.IsNullOrEmpty(Manufacturer); }
        }

        public bool IsUnknown
        {
            get { return string.IsNullOrEmpty(Model) && string.IsNullOrEmpty(Manufacturer); }
        }

        public Visibility HasImage
        {
            get
            {
                // Uri inequality compares values, so a thumbnail still showing the placeholder URI
                // counts as having no image.
                if ((Thumbnail != null) && (Thumbnail.UriSource != _blankImage))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
            // Any assigned value is ignored; assigning only raises the notification so that
            // bindings re-run the getter above.
            private set { OnNotifyPropertyChanged("HasImage"); }
        }

        public Visibility HasAdditionalAddresses
        {
            get
            {
                // For example, a count of 0 gives Collapsed and a count of 2 gives Visible.
                if (_additionalAddresses < 1)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        public Visibility HasInstrumentType
        {
            get
            {
                if (!string.IsNullOrEmpty(_instrumentType))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        public string StatusImagePath
        {
            get
            {
                return _statusImagePath;
            }
            set
            {
                _statusImagePath = value;
            }
        }
        
        public FavoriteValue DisplayedFavoriteSetting
        {
            get { return _displayedFavoriteSetting; }
            set
            {
                if (_displayedFavoriteSetting != value)
                {
                    _displayedFavoriteSetting = value;
                    OnNotifyPropertyChanged("DisplayedFavoriteSetting");
                }
            }
        }

        /// <summary>
        /// Returns the same list each time, so callers add to it directly and no change
        /// notification is raised.
        /// </summary>
        public List<string> VisaAddresses
        {
            get { return _visaAddresses; }
        }

        #endregion
        #region private

        /// <summary>
        /// Retrieves the instrument thumbnail from the image cache.
        /// </summary>
        void LoadThumbnail()
        {
            if (_thumbnailLoaded)
            {
                return;
            }
            // The flag is set before any work, so even a load that ends early with no URL is never
            // retried.
            _thumbnailLoaded = true;

            // Show the default image until a new one is downloaded...
            _thumbnail = new BitmapImage();
            _thumbnail.BeginInit();
            _thumbnail.UriSource = _blankImage;
            _thumbnail.EndInit();
            if (_imageCache == null)
                _imageCache = new InstrumentImageCache();

            // With no image URL, the placeholder stays permanently and no fetch is started.
            if (string.IsNullOrEmpty(_fullImageUrl))
                return;

            // Apply it to the UI.
            Action update = () => 
            {
                // Reads the finished image back from the cache by model; if it is null, the
                // placeholder and a Collapsed HasImage remain.
                var image = _imageCache.GetModelImage(Model, 0);
                if (image != null)
                {
                    Thumbnail = image;
                    HasImage = image == null ? Visibility.Collapsed : Visibility.Visible;
                }
            };

            // Get the image when it finishes downloading.
            Action notify = () => CommonExtensions.BeginInvoke(update);

            // Starts the fetch keyed by Model; notify runs when it finishes.
            _imageCache.BeginGetModelImage(Model, _fullImageUrl, notify);
        }

        // INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The default argument is an empty name, the same whole-object notification used by
        /// AdditionalAddressCount and FullImageUrl.
        /// </summary>
        private void OnNotifyPropertyChanged(string name = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
