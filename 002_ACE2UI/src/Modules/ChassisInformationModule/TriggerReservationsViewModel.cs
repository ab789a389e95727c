/*
 * Holds the editable trigger line reservations for one chassis. Setting ChassisNumber fetches
 * trigger information from the service asynchronously and rebuilds one bus view model per trigger
 * bus, plus a header per line. Any property change on a bus marks the screen dirty. Accept fetches
 * fresh trigger information, copies each line's selection into it and sends it back. Cancel
 * discards edits by reloading. Buses and Headers are refilled in place, so bindings to these
 * collections stay attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Unity;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.Regions;
using ACE2_UI.Model;
using ACE2_UI.Utilities;
using CA = Agilent.Tlo.Kf.Comm;
using ACE2_UI.Interface_Definitions;

namespace ACE2_UI.Modules.ChassisInformationModule
{
  public class TriggerReservationsViewModel : ChassisBaseViewModel, IHelper
  {
    private readonly ObservableCollection<TriggerBusViewModel> mBuses = new ObservableCollection<TriggerBusViewModel>();
    private readonly ObservableCollection<string> mHeaders = new ObservableCollection<string>();
    private readonly IRegionManager mRegionManager;

    public TriggerReservationsViewModel(UiModel model, IUnityContainer container) : base(model, container)
    {
      mRegionManager = container.Resolve<IRegionManager>(); 
    }

    public ObservableCollection<string> Headers
    {
      get { return mHeaders; }
    }

    public ObservableCollection<TriggerBusViewModel> Buses
    {
      get { return mBuses; }
    }

    public override int ChassisNumber
    {
      get
      {
        return base.ChassisNumber;
      }
      set
      {
        base.ChassisNumber = value;
        // Every assignment reloads, even when the number is unchanged, which replaces any unsaved
        // edits.
        LoadTriggers(ChassisNumber);
      }
    }

    public override void DoAccept()
    {
      // SaveChanges only starts the asynchronous read and write, so the base accept runs before
      // the service has stored anything.
      this.SaveChanges();
      base.DoAccept();
    }

    public override void DoCancel()
    {
      base.DoCancel();
      // The base cancel runs first, then the reload throws away the edited selections.
      this.LoadTriggers(ChassisNumber);
    }

    protected override string BannerTitlePrefix()
    {
      return SR.GetString("ChassisTriggerReservationsBannerPrefix");
    }

    private void LoadTriggers(int chassisNumber)
    {
      // Empties the grid at once while the request is pending. Handlers are detached before Clear,
      // so old bus view models stop calling SetDirty.
      CleanBuses();
      Buses.Clear();
      Headers.Clear();
      NotificationText = SR.GetString("MessageLoadTriggerReservations");

      // Runs later on the UI thread, and a null record leaves the grid empty. It clears again so
      // that when loads overlap, only the last record to arrive stays shown.
      Action<TriggerInformationRecord> initialize = (record) => {
        if (record == null || chassisNumber != ChassisNumber)
          return;

        CleanBuses();
        Buses.Clear();
        Headers.Clear();

        foreach (var bus in record.TriggerBusses)
        {
          var viewModel = new TriggerBusViewModel(bus);
          viewModel.PropertyChanged += BusPropertyChanged;
          Buses.Add(viewModel);
        }

        if (Buses.Any())
        {
          var first = Buses.FirstOrDefault();
          // The first header is left blank, then there is one per line. A first bus with 8 values
          // gives 9 headers, labelling indices 0 to 7.
          Headers.Add(string.Empty);
          for (int index = 0; index < first.Values.Count; index++)
            Headers.Add(
              string.Format(ACE2_UI.Properties.Resources.LabelTriggerReservation_TriggerNameFormat, index));
        }
      };

      // The reloaded state counts as clean. Handlers are attached only as each bus is built, so
      // adding buses does not mark the screen dirty.
      SetClean();
      
      // Prism goes nuts without the call to BeginInvoke on the Dispatcher.
      var information = new CA.ArgMap();
      var errors = new List<string>();
      Model.API.GetTriggerInformationAsync(
        chassisNumber,
        map => {
          information = map;
            TriggerInformationRecord record = Model.API.DecodeTriggerInformationData(chassisNumber, information);
            // Moves the rebuild onto the UI dispatcher, because the ObservableCollections bound to
            // the view must be changed on that thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
              new Action(() => initialize(record)),
              System.Windows.Threading.DispatcherPriority.Input);
        },
        error => {
          errors.Add(error);
          System.Windows.Application.Current.Dispatcher.BeginInvoke(
            new Action(() => { if (chassisNumber == ChassisNumber) NotificationText = error; }));
        });
    }
    
    private void CleanBuses()
    {
      foreach (var bus in Buses)
      {
        bus.PropertyChanged -= BusPropertyChanged;
        bus.Clean();
      }
    }

    private void BusPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      this.SetDirty();
    }

    private void ReportSaveError(string error)
    {
      System.Windows.Application.Current.Dispatcher.BeginInvoke(
        new Action(() => { NotificationText = error; SetDirty(); }));
    }
    
    private void SaveChanges()
    {
      var errors = new List<string>();
      var chassisNumber = this.ChassisNumber;
      var selections = Buses.Select(x => new { x.BusNumber, Selected = x.Values.Select(v => v.IsSelected).ToList() }).ToList();
      Model.API.GetTriggerInformationAsync(
        chassisNumber,
        map => {
          // Re-reads the service's current record instead of reusing the loaded one, so only the
          // reservation flags are overwritten.
          var information = Model.API.DecodeTriggerInformationData(chassisNumber, map);
          foreach (var viewModel in selections)
          {
            // Buses are paired by BusNumber and lines by position. Each edited bus must still
            // exist in the fresh record, with at least as many Values as ReservedLines.
            var bus = information.TriggerBusses.FirstOrDefault(x => x.BusNumber == viewModel.BusNumber);
            for (int index = 0; index < bus.ReservedLines.Length; index++)
              bus.SetReservedLine(index, viewModel.Selected[index]);
          }

          
          // The write is issued inside the read callback, so it always follows the read.
          this.Model.API.UpdateTriggerInformationAsync(
            chassisNumber,
            information,
            data => { },
            error => {errors.Add(error); ReportSaveError(error); });
        },
        error => { errors.Add(error); ReportSaveError(error); });
    }

    private void LoadTestData()
    {
      for(int count=0; count<3; count++) {
        var bus = new TriggerBusRecord(count+1, 7);
        var viewModel = new TriggerBusViewModel(bus);
        viewModel.PropertyChanged += BusPropertyChanged;
        Buses.Add(viewModel);
      }

      if (Buses.Any())
      {
        var first = Buses.FirstOrDefault();
        Headers.Add(string.Empty);
        for (int index = 0; index < first.Values.Count; index++)
          Headers.Add(string.Format(ACE2_UI.Properties.Resources.LabelTriggerReservation_TriggerNameFormat, index));
      }
    }

        public string GetHelpLink()
        {
            // Relative path of the help topic for this screen.
            return "Contextual_Topics\\ChassisTriggers.htm";
        }
    }
}
