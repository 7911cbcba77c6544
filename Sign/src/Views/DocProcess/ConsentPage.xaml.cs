/*
 * Builds one display row per consent from the manager, each starting at its preselected state, and
 * enables Next only while every required consent is selected. Each toggle sends the selected
 * consent ids back to the manager; Next opens DocPage with the same manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace Sign.Views.DocProcess
{
    public partial class ConsentPage : ContentPage
    {
        public List<ConsentDisplayItem> ConsentDisplayItems { get; private set; }

        Services.DocProcessManager manager;

        public ConsentPage(Services.DocProcessManager manager)
        {
            NavigationPage.SetBackButtonTitle(this, "");

            this.manager = manager;

            var consents = manager.GetConsents();

            ConsentDisplayItems = new List<ConsentDisplayItem>();
            foreach (var item in consents)
                ConsentDisplayItems.Add(new ConsentDisplayItem() { Consent = item, Selected = item.Preselected });

            InitializeComponent();

            // Called once with null arguments, which the handler never reads, so the button state
            // and the manager's selection match the preselected values before the user toggles
            // anything.
            Toggled(null, null);
        }

        void ShowNextStep(System.Object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new DocPage(manager));
        }
        void Back(System.Object sender, System.EventArgs e)
        {
            Navigation.PopAsync();
        }

        void Toggled(System.Object sender, Xamarin.Forms.ToggledEventArgs e)
        {
            // True when no required consent is unselected; an empty list also gives true.
            var ok = ConsentDisplayItems.Count(x => x.Consent.Required && !x.Selected) == 0;
            var selected = ConsentDisplayItems.Where(x => x.Selected).Select(x => x.Consent.Id).ToList();

            btnNext.IsEnabled = ok;
            btnNext.BackgroundColor = ok ? Color.FromHex("#157EFB") : Color.FromHex("#cccccc");

            // Sends the whole selection each time, e.g. consents 1 and 3 selected sends [1, 3].
            manager.SetSelectedConsents(selected);
        }

        public class ConsentDisplayItem : INotifyPropertyChanged
        {
            public Models.FSMOnline.Consent Consent { get; set; }

            bool _Selected;
            public bool Selected
            {
                get { return _Selected; }
                set
                {
                    _Selected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Selected"));
                    // ShowUnselectedPrompt is derived from Selected, so its change is raised too.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ShowUnselectedPrompt"));
                }
            }

            public bool ShowUnselectedPrompt
            {
                // True only for a required, unselected consent whose prompt text is non-empty.
                get { return Consent.Required && !Selected && !string.IsNullOrEmpty(Consent.UnselectedPrompt); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
