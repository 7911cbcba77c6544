/*
 * Lists the pads that belong to the branch stored in preferences and lets the user either pick one
 * or register a new one. Either path ends in UsePad, which saves the pad's id and name to
 * preferences and replaces the app's main page with MainPage inside a NavigationPage. Pads is
 * filled in the constructor before the page binds to itself, and setting SelectedPad is what
 * starts the switch.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using Sign.Models.FSMOnline;
using Sign.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Analytics;

namespace Sign.Views.Login
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PadSelectionPage : ContentPage
	{
		public List<Pad> Pads { get; private set; } = new List<Pad>();

		private Pad selectedPad;

		public PadSelectionPage(List<Pad> pads)
		{
			InitializeComponent();
			AddPadCommand = new Command(async () => await DoAddPad());
			// A missing branch id defaults to an empty string, and pads whose BranchId is null are
			// skipped.
			string branchId = Preferences.Get("branchId", "");
			if (pads != null)
            {
				foreach (Pad p in pads)
				{
					if (p.BranchId != null && p.BranchId.Equals(branchId))
					{
						Pads.Add(p);
						OnPropertyChanged("Pads");
					}
				}
			}
			// The page is its own binding source, so the XAML can bind to Pads, SelectedPad and
			// AddPadCommand.
			BindingContext = this;
		}

		public Pad SelectedPad
		{
			get => selectedPad;
			set
			{
				selectedPad = value;
				OnPropertyChanged("SelectedPad");
				// Setting the selection to null only raises the notification and does not
				// navigate.
				if (selectedPad != null)
				{
					UsePad(selectedPad);
				}
			}
		}

		public Command AddPadCommand { get; }

		private void UsePad(Pad pad)
		{
			// Setzen des aktiven Pads
			Preferences.Set("padId", pad.Id);
			Preferences.Set("padName", pad.Name);
			Analytics.TrackEvent("PadSelectionPage.Login");
			Device.BeginInvokeOnMainThread(() =>
			{
				Application.Current.MainPage = new NavigationPage(new MainPage());
			});
		}

		private async Task DoAddPad()
        {
			// Neues Pad anmelden

			string padName = await App.Current.MainPage.DisplayPromptAsync(
				"Neues Pad zuordnen",
				"Name des neuen Pads:",
				"OK",
				"Abbrechen",
				"Erforderlich");
			if (padName == null)
            {
				return;
            }
			// A name of only whitespace shows an alert and reopens the prompt, while cancelling
			// the prompt returns null and stops.
			if (padName.Trim().Length == 0)
            {
				await App.Current.MainPage.DisplayAlert("Pad-Name erforderlich", "Bitte einen Pad-Namen eingeben.", "OK");
				await DoAddPad();
				return;
            }
			Pad newPad = new Pad
			{
				Name = padName,
				BranchId = Preferences.Get("branchId", ""),
				DeviceId = Preferences.Get("hardwareId", "")
			};

			var result = await FSMOnline.Request<PadCreateResponse>(FSMOnline.Methods.POST, "unterschriften/pad", newPad);

			Pad pad = result.ViewModel;

			// A null pad, a null id or an empty GUID id counts as a failed registration, so the
			// user is told and prompted again.
			if (pad == null || pad.Id == null || pad.Id == Guid.Empty.ToString())
			{
				await App.Current.MainPage.DisplayAlert("Anlegen des Pads fehlgeschlagen", "Das Pad konnte nicht registriert werden. Möglicherweise existiert bereits ein Pad mit dem gleichen Pad-Namen.", "OK");
				await DoAddPad();
				return;
			}
			Analytics.TrackEvent("PadSelectionPage.AddPad");
			UsePad(pad);
		}		
	}
}
