/*
 * Drives a three-step introduction window. A counter from 1 to 3 picks which of Page1 to Page3 a
 * slide transition moves between, and SetCurrentStep updates the Previous, Next and Done buttons
 * and the header after each move. Previous is hidden on step 1 and Next on step 3, which keeps the
 * counter within range.
 */
using System.Windows;
using System.Windows.Controls;
using FluidKit.Controls;
using MahApps.Metro.Controls;

namespace VLC_Streamer_Configuration
{
    /// <summary>
    /// Interaction logic for Introduction.xaml
    /// </summary>
    public partial class Introduction : MetroWindow
    {
        /// <summary>
        /// Starts at 1; the header and button states assume it stays between 1 and 3.
        /// </summary>
        private int _currentStep = 1;

        public Introduction()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the step-1 button states once the window has loaded.
        /// </summary>
        public void WindowLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            SetCurrentStep();
        }

        private void SetCurrentStep()
        {
            // On step 3, Done replaces Next; on step 2, Previous and Next show and Done is hidden.
            buttonPrevious.Visibility = _currentStep == 1 ? Visibility.Hidden : Visibility.Visible;
            buttonNext.Visibility = _currentStep == 3 ? Visibility.Hidden : Visibility.Visible;
            buttonDone.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Hidden;

            IntroHeader.Content = "VLC Streamer: Introduction " + _currentStep + "/3";
        }

        private void buttonClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DoTransition(string fromPage, string toPage)
        {
            _transContainer.ApplyTransition(fromPage, toPage);
        }

        private void buttonNext_OnClick(object sender, RoutedEventArgs e)
        {
            _currentStep += 1;

            // The shared SlideTransition resource is reused, so setting Direction changes it for
            // later moves as well.
            var slideTransition = Resources["SlideTransition"] as SlideTransition;
            slideTransition.Direction = Direction.RightToLeft;
            _transContainer.Transition = slideTransition;

            // Only steps 2 and 3 have a forward transition; from step 2, Next slides Page2 to
            // Page3.
            if (_currentStep == 2)
            {
                DoTransition("Page1", "Page2");
            }
            else if (_currentStep == 3)
            {
                DoTransition("Page2", "Page3");
            }
            SetCurrentStep();
        }

        private void buttonPrevious_OnClick(object sender, RoutedEventArgs e)
        {
            _currentStep -= 1;

            var slideTransition = Resources["SlideTransition"] as SlideTransition;
            slideTransition.Direction = Direction.LeftToRight;

            // Going back from step 3 slides to Page2, and from step 2 to Page1.
            if (_currentStep == 2)
            {
                DoTransition("Page3", "Page2");
            }
            else if (_currentStep == 1)
            {
                DoTransition("Page2", "Page1");
            }
            SetCurrentStep();
        }
    }
}
