/*
 * Start-up dialog that lets the user pick GSM or GPRS and a display language. On load it sets the
 * title from the assembly version and fills LanguageDescriptors with one entry per id from
 * LanguageContext. It makes the remembered language current, read from the LanguageId value under
 * MainWindow.SettingsPath in the current user's registry, or else from the thread culture. A
 * language button switches LanguageContext at once and writes the choice back to the same registry
 * value. A mode button stores its choice in the ChoiceParam given to the constructor and closes
 * the dialog by setting DialogResult.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using LanguageManager;
using System.Threading;

namespace Remoter
{
    /// <summary>
    /// Interactionslogik für WindowChoice.xaml
    /// </summary>
    public partial class WindowChoice : Window
    {
        /// <summary>
        /// Supplied by the creator of the dialog; the mode buttons write into it before
        /// DialogResult is set.
        /// </summary>
        private ChoiceParam choiceParam = null;
        private ObservableCollection<LanguageDescriptor> languageDescriptors = new ObservableCollection<LanguageDescriptor>();

        public WindowChoice(ChoiceParam choiceParam)
        {
            this.InitializeComponent();
            this.choiceParam = choiceParam;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Major and minor are folded into a two-decimal number: version 1.5 gives 105 / 100 =
            // 1.05, shown as "v1.05" with a point in any culture because of the invariant format.
            decimal dVersion = System.Convert.ToDecimal((version.Major * 100) + version.Minor) / 100;
            this.Title = string.Format(CultureInfo.InvariantCulture, "{0} Remoter v{1:N2}",
                MainWindow.ProductName, dVersion);

            string[] languageIds = LanguageContext.GetLanguageIds();
            string defaultLanguageId = null;
            var keyRemoter = Registry.CurrentUser.OpenSubKey(MainWindow.SettingsPath);
            if (keyRemoter != null)
            {
                try
                {
                    // A value that is not a string becomes null and falls through to the culture
                    // fallback; read errors are swallowed the same way.
                    defaultLanguageId = keyRemoter.GetValue("LanguageId") as string;
                }
                catch
                {
                }
                keyRemoter.Close();
            }
            if (defaultLanguageId == null)
            {
                // Uppercased two-letter code, e.g. a German culture gives "DE".
                defaultLanguageId = System.Threading.Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToUpper();
            }
            foreach (var languageId in languageIds)
            {
                this.languageDescriptors.Add(new LanguageDescriptor(languageId));
                // The comparison is ordinal and case-sensitive; when no id matches,
                // LanguageContext.LanguageId keeps its previous value.
                if (defaultLanguageId.Equals(languageId))
                {
                    LanguageContext.LanguageId = languageId;
                }
            }
        }

        private void btnGSM_Click(object sender, RoutedEventArgs e)
        {
            this.choiceParam.DlgChoice = WindowChoice.DlgChoice.GSM;
            DialogResult = true;
        }

        private void btnGPRS_Click(object sender, RoutedEventArgs e)
        {
            this.choiceParam.DlgChoice = WindowChoice.DlgChoice.GPRS;
            DialogResult = true;
        }

        private void btnLanguage_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The button's DataContext is the descriptor it was bound to from LanguageDescriptors.
            var descriptor = button.DataContext as LanguageDescriptor;
            LanguageContext.LanguageId = descriptor.LanguageId;
            this.SaveSettings();
        }

        private void SaveSettings()
        {
            RegistryKey key = null;
            try
            {
                // Opened for writing. If opening throws or the key is missing, the key is created
                // below, and if that fails too the setting is not saved and no error surfaces.
                key = Registry.CurrentUser.OpenSubKey(MainWindow.SettingsPath, true);
            }
            catch
            {
            }

            if (key == null)
            {
                try
                {
                    key = Registry.CurrentUser.CreateSubKey(MainWindow.SettingsPath);
                }
                catch
                {
                }
            }

            if (key != null)
            {
                key.SetValue("LanguageId", LanguageContext.LanguageId, RegistryValueKind.String);
                key.Close();
            }
        }

        public ObservableCollection<LanguageDescriptor> LanguageDescriptors
        {
            get
            {
                return this.languageDescriptors;
            }
            set
            {
                this.languageDescriptors = value;
            }
        }

        public enum DlgChoice
        {
            GSM = 0,
            GPRS = 1
        }

        /// <summary>
        /// Reference type shared with the creator, so the mode written by the buttons stays
        /// readable after the dialog has closed.
        /// </summary>
        public class ChoiceParam
        {
            public DlgChoice DlgChoice { get; set; } 
        }
    }
}
