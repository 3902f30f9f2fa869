/*
 * Five slider change handlers mirror each slider's current value into its paired text box as a
 * whole number, so the displayed figure follows the slider as it moves.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using FTD2XX_NET;

namespace Remoter {
	/// <summary>
	/// Interaction logic for windowmain.xaml
	/// </summary>
	public partial class MainWindow : Window {

		/// <summary>
		/// The cast truncates toward zero, so a slider value of 4.7 shows as "4".
		/// </summary>
		private void sliderNumRfButtonPush_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			// This skips the update while the text box field is still null, so a change raised
			// before that field is set does not throw.
			if (tbNumRfButtonPushValue != null) {
				tbNumRfButtonPushValue.Text = string.Format("{0}", (int)sliderNumRfButtonPush.Value);
			}
		}

		private void sliderIncomingCallRingerDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (tbIncomingCallRingerDuration != null) {
				tbIncomingCallRingerDuration.Text = string.Format("{0}", (int)sliderIncomingCallRingerDuration.Value);
			}
		}

		private void sliderIncomingCallRingerVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (tbIncomingCallRingerVolume != null) {
				tbIncomingCallRingerVolume.Text = string.Format("{0}", (int)sliderIncomingCallRingerVolume.Value);
			}
		}

		private void sliderCallDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (tbCallDuration != null) {
				tbCallDuration.Text = string.Format("{0}", (int)sliderCallDuration.Value);
			}
		}

		/// <summary>
		/// Like the other handlers, this writes the slider's own Value and not the event's
		/// NewValue.
		/// </summary>
		private void sliderNumArmletLostTimeout_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (tbNumArmletLostTimeoutValue != null) {
				tbNumArmletLostTimeoutValue.Text = string.Format("{0}", (int)sliderNumArmletLostTimeout.Value);
			}
		}

	}
}
