/*
 * Drives six indicator lamps, an App, a Media and a Network lamp in green and in orange, and keeps
 * the list of limit directories held by its model. Each lamp has a ButtonState whose setter raises
 * change notifications for the state and its derived opacity, then passes the lamp's index, 0 to
 * 5, and whether it is now on to SetPin. Each lamp also has a Blinking flag. Turning it on starts
 * a 500 ms DispatcherTimer whose tick flips the state through that same setter, so the view and
 * SetPin follow every flash. Turning it off stops the timer.
 */
using System.Windows.Threading;
using VLC_Streamer_Configuration.Models;
using VLC_Streamer_Configuration.SettingsService;
using GalaSoft.MvvmLight;
using System;

namespace VLC_Streamer_Configuration.ViewModel
{
    /// <summary>
    /// Inherits RaisePropertyChanged from MvvmLight's ViewModelBase, and every setter here uses it
    /// to notify bound views by property name.
    /// </summary>
    internal class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing fields for the six lamp states. Enum fields start at their zero value,
        /// ButtonOff, so every lamp begins off and is drawn at 0.2 opacity.
        /// </summary>
        private ButtonState _appGreenButtonState;
        private ButtonState _appOrangeButtonState;
        private ButtonState _mediaGreenButtonState;
        private ButtonState _mediaOrangeButtonState;
        private ButtonState _networkGreenButtonState;
        private ButtonState _networkOrangeButtonState;
        /// <summary>
        /// Each Blinking flag is paired with the timer that toggles its lamp. The timer stays null
        /// until its flag is first set to true, which is why the stop paths test it for null.
        /// </summary>
        private bool _appGreenBlinking;
        private DispatcherTimer _appGreenTimer;
        private bool _appOrangeBlinking;
        private DispatcherTimer _appOrangeTimer;
        private bool _mediaGreenBlinking;
        private DispatcherTimer _mediaGreenTimer;
        private bool _mediaOrangeBlinking;
        private DispatcherTimer _mediaOrangeTimer;
        private bool _networkGreenBlinking;
        private DispatcherTimer _networkGreenTimer;
        private bool _networkOrangeBlinking;
        private DispatcherTimer _networkOrangeTimer;

        /// <summary>
        /// Gets the lamp index and the new on/off value from every state setter: App green 0, App
        /// orange 1, Media green 2, Media orange 3, Network green 4, Network orange 5.
        /// </summary>
        private static void SetPin(int pinPosition, bool pinEnabled)
        {
        }

        /// <summary>
        /// Gets or sets the <see cref="AppGreenButtonState" />.
        /// </summary>
        public ButtonState AppGreenButtonState
        {
            get
            {
                return _appGreenButtonState;
            }

            set
            {
                // Equal values return early, so assigning the current state again raises no
                // notifications and makes no SetPin call.
                if (_appGreenButtonState != value)
                {
                    _appGreenButtonState = value;
                    RaisePropertyChanged("AppGreenButtonState");
                    // The opacity has no field of its own and is computed from the state, so it
                    // must be announced here or bound views keep showing the old opacity.
                    RaisePropertyChanged("AppGreenOpacity");
                    // Pin 0 gets true only for ButtonOn; ButtonOff or any other value sends false.
                    SetPin(0, _appGreenButtonState == ButtonState.ButtonOn);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="AppOrangeButtonState" />.
        /// </summary>
        public ButtonState AppOrangeButtonState
        {
            get
            {
                return _appOrangeButtonState;
            }

            set
            {
                if (_appOrangeButtonState != value)
                {
                    _appOrangeButtonState = value;
                    RaisePropertyChanged("AppOrangeButtonState");
                    RaisePropertyChanged("AppOrangeOpacity");
                    // Pin 1 belongs to the orange App lamp; the index order matches the order in
                    // which the fields are declared.
                    SetPin(1, _appOrangeButtonState == ButtonState.ButtonOn);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="MediaGreenButtonState" />.
        /// </summary>
        public ButtonState MediaGreenButtonState
        {
            get
            {
                return _mediaGreenButtonState;
            }

            set
            {
                if (_mediaGreenButtonState != value)
                {
                    _mediaGreenButtonState = value;
                    RaisePropertyChanged("MediaGreenButtonState");
                    RaisePropertyChanged("MediaGreenOpacity");
                    // Pin 2 belongs to the green Media lamp.
                    SetPin(2, _mediaGreenButtonState == ButtonState.ButtonOn);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="MediaOrangeButtonState" />.
        /// </summary>
        public ButtonState MediaOrangeButtonState
        {
            get
            {
                return _mediaOrangeButtonState;
            }

            set
            {
                if (_mediaOrangeButtonState != value)
                {
                    _mediaOrangeButtonState = value;
                    RaisePropertyChanged("MediaOrangeButtonState");
                    RaisePropertyChanged("MediaOrangeOpacity");
                    // Pin 3 belongs to the orange Media lamp.
                    SetPin(3, _mediaOrangeButtonState == ButtonState.ButtonOn);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="NetworkGreenButtonState" />.
        /// </summary>
        public ButtonState NetworkGreenButtonState
        {
            get
            {
                return _networkGreenButtonState;
            }

            set
            {
                if (_networkGreenButtonState != value)
                {
                    _networkGreenButtonState = value;
                    RaisePropertyChanged("NetworkGreenButtonState");
                    RaisePropertyChanged("NetworkGreenOpacity");
                    // Pin 4 belongs to the green Network lamp.
                    SetPin(4, _networkGreenButtonState == ButtonState.ButtonOn);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="NetworkOrangeButtonState" />.
        /// </summary>
        public ButtonState NetworkOrangeButtonState
        {
            get
            {
                return _networkOrangeButtonState;
            }

            set
            {
                if (_networkOrangeButtonState != value)
                {
                    _networkOrangeButtonState = value;
                    RaisePropertyChanged("NetworkOrangeButtonState");
                    RaisePropertyChanged("NetworkOrangeOpacity");
                    // Pin 5, the highest index the six setters use, belongs to the orange Network
                    // lamp.
                    SetPin(5, _networkOrangeButtonState == ButtonState.ButtonOn);
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="AppGreenOpacity" />.
        /// </summary>
        public Double AppGreenOpacity
        {
            get
            {
                // Maps ButtonOff to 0.2 and ButtonOn to 1, so an off lamp is dimmed rather than
                // hidden. A value outside the two members, such as (ButtonState)2, falls to the
                // default and is drawn fully opaque.
                switch (AppGreenButtonState)
                {
                    case ButtonState.ButtonOff:
                        return 0.2;
                    case ButtonState.ButtonOn:
                        return 1;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="AppOrangeOpacity" />.
        /// </summary>
        public Double AppOrangeOpacity
        {
            get
            {
                // Same mapping as the green App lamp: off gives 0.2, on or any other value gives
                // 1.
                switch (AppOrangeButtonState)
                {
                    case ButtonState.ButtonOff:
                        return 0.2;
                    case ButtonState.ButtonOn:
                        return 1;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="MediaGreenOpacity" />.
        /// </summary>
        public Double MediaGreenOpacity
        {
            get
            {
                // Read after the MediaGreenButtonState setter announces MediaGreenOpacity, so it
                // always reflects the state just stored.
                switch (MediaGreenButtonState)
                {
                    case ButtonState.ButtonOff:
                        return 0.2;
                    case ButtonState.ButtonOn:
                        return 1;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="MediaOrangeOpacity" />.
        /// </summary>
        public Double MediaOrangeOpacity
        {
            get
            {
                switch (MediaOrangeButtonState)
                {
                    case ButtonState.ButtonOff:
                        return 0.2;
                    case ButtonState.ButtonOn:
                        return 1;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="NetworkGreenOpacity" />.
        /// </summary>
        public Double NetworkGreenOpacity
        {
            get
            {
                switch (NetworkGreenButtonState)
                {
                    case ButtonState.ButtonOff:
                        return 0.2;
                    case ButtonState.ButtonOn:
                        return 1;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="NetworkOrangeOpacity" />.
        /// </summary>
        public Double NetworkOrangeOpacity
        {
            get
            {
                // The last of the six opacity getters, with the same 0.2 for off and 1 otherwise.
                switch (NetworkOrangeButtonState)
                {
                    case ButtonState.ButtonOff:
                        return 0.2;
                    case ButtonState.ButtonOn:
                        return 1;
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="AppGreenBlinking" />.
        /// </summary>
        public bool AppGreenBlinking
        {
            get
            {
                return _appGreenBlinking;
            }

            set
            {
                // The flag changes a timer only when its value really changes, so setting true
                // twice does not create a second timer.
                if (_appGreenBlinking != value)
                {
                    _appGreenBlinking = value;
                    RaisePropertyChanged("AppGreenBlinking");
                    if (value)
                    {
                        // TimeSpan(0, 0, 0, 0, 500) means zero days, hours, minutes and seconds
                        // plus 500 milliseconds. Each tick flips the lamp once, so a full
                        // on-and-off cycle takes one second. DispatcherTimer raises Tick on the
                        // dispatcher of the thread that runs this setter, so setting the flag from
                        // the UI thread keeps the toggles on that thread.
                        _appGreenTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 0, 0, 500) };
                        // The handler goes through the AppGreenButtonState setter, so each flash
                        // also announces the opacity and calls SetPin(0, ...).
                        _appGreenTimer.Tick += appGreen_Tick;
                        _appGreenTimer.Start();
                    }
                    else
                    {
                        if (_appGreenTimer != null)
                        {
                            // Stopping does not reset the state, so the lamp stays on or off,
                            // whichever the last tick left.
                            _appGreenTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The <see cref="appGreen_Tick" /> method.
        /// </summary>
        /// <param name="sender">The sender<see cref="object" />.</param>
        /// <param name="e">The e<see cref="System.EventArgs" />.</param>
        private void appGreen_Tick(object sender, System.EventArgs e)
        {
            // Flips between the two states: ButtonOn becomes ButtonOff, and ButtonOff or any other
            // value becomes ButtonOn.
            if (AppGreenButtonState == ButtonState.ButtonOn)
            {
                AppGreenButtonState = ButtonState.ButtonOff;
            }
            else
            {
                AppGreenButtonState = ButtonState.ButtonOn;
            }
            RaisePropertyChanged("AppGreenButtonState");
        }

        /// <summary>
        /// Gets or sets the <see cref="AppOrangeBlinking" />.
        /// </summary>
        public bool AppOrangeBlinking
        {
            get
            {
                return _appOrangeBlinking;
            }

            set
            {
                if (_appOrangeBlinking != value)
                {
                    // The flag is stored before the timer is started or stopped, so a listener
                    // that reads AppOrangeBlinking during the notification sees the new value.
                    _appOrangeBlinking = value;
                    RaisePropertyChanged("AppOrangeBlinking");
                    if (value)
                    {
                        // The orange App lamp has its own timer with the same 500 ms period. Its
                        // phase depends on when this flag was turned on, not on the green lamp's
                        // timer.
                        _appOrangeTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 0, 0, 500) };
                        _appOrangeTimer.Tick += appOrange_Tick;
                        _appOrangeTimer.Start();
                    }
                    else
                    {
                        if (_appOrangeTimer != null)
                        {
                            // Stopping leaves AppOrangeButtonState where the last tick put it.
                            _appOrangeTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The <see cref="appOrange_Tick" /> method.
        /// </summary>
        /// <param name="sender">The sender<see cref="object" />.</param>
        /// <param name="e">The e<see cref="System.EventArgs" />.</param>
        private void appOrange_Tick(object sender, System.EventArgs e)
        {
            // Starting from ButtonOff, the first tick turns the lamp on and sends SetPin(1, true);
            // the next turns it off and sends SetPin(1, false).
            if (AppOrangeButtonState == ButtonState.ButtonOn)
            {
                AppOrangeButtonState = ButtonState.ButtonOff;
            }
            else
            {
                AppOrangeButtonState = ButtonState.ButtonOn;
            }
            RaisePropertyChanged("AppOrangeButtonState");
        }

        /// <summary>
        /// Gets or sets the <see cref="MediaGreenBlinking" />.
        /// </summary>
        public bool MediaGreenBlinking
        {
            get
            {
                return _mediaGreenBlinking;
            }

            set
            {
                // Setting the same value again returns here without touching the media green
                // timer.
                if (_mediaGreenBlinking != value)
                {
                    _mediaGreenBlinking = value;
                    RaisePropertyChanged("MediaGreenBlinking");
                    if (value)
                    {
                        // A new timer is created each time blinking is turned on, and it flips
                        // MediaGreenButtonState every 500 ms.
                        _mediaGreenTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 0, 0, 500) };
                        _mediaGreenTimer.Tick += mediaGreen_Tick;
                        _mediaGreenTimer.Start();
                    }
                    else
                    {
                        if (_mediaGreenTimer != null)
                        {
                            // After this stop, MediaGreenButtonState keeps its last toggled value
                            // until something sets it.
                            _mediaGreenTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The <see cref="mediaGreen_Tick" /> method.
        /// </summary>
        /// <param name="sender">The sender<see cref="object" />.</param>
        /// <param name="e">The e<see cref="System.EventArgs" />.</param>
        private void mediaGreen_Tick(object sender, System.EventArgs e)
        {
            // Each flip runs through the MediaGreenButtonState setter, so pin 2 and
            // MediaGreenOpacity follow every tick.
            if (MediaGreenButtonState == ButtonState.ButtonOn)
            {
                MediaGreenButtonState = ButtonState.ButtonOff;
            }
            else
            {
                MediaGreenButtonState = ButtonState.ButtonOn;
            }
            RaisePropertyChanged("MediaGreenButtonState");
        }

        /// <summary>
        /// Gets or sets the <see cref="MediaOrangeBlinking" />.
        /// </summary>
        public bool MediaOrangeBlinking
        {
            get
            {
                return _mediaOrangeBlinking;
            }

            set
            {
                if (_mediaOrangeBlinking != value)
                {
                    _mediaOrangeBlinking = value;
                    RaisePropertyChanged("MediaOrangeBlinking");
                    if (value)
                    {
                        // The orange Media lamp blinks at the same 500 ms period on a timer of its
                        // own.
                        _mediaOrangeTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 0, 0, 500) };
                        _mediaOrangeTimer.Tick += mediaOrange_Tick;
                        _mediaOrangeTimer.Start();
                    }
                    else
                    {
                        if (_mediaOrangeTimer != null)
                        {
                            // The null check covers turning blinking off before it was ever turned
                            // on.
                            _mediaOrangeTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The <see cref="mediaOrange_Tick" /> method.
        /// </summary>
        /// <param name="sender">The sender<see cref="object" />.</param>
        /// <param name="e">The e<see cref="System.EventArgs" />.</param>
        private void mediaOrange_Tick(object sender, System.EventArgs e)
        {
            // Each flip sends pin 3 the new on/off value through the MediaOrangeButtonState
            // setter.
            if (MediaOrangeButtonState == ButtonState.ButtonOn)
            {
                MediaOrangeButtonState = ButtonState.ButtonOff;
            }
            else
            {
                MediaOrangeButtonState = ButtonState.ButtonOn;
            }
            RaisePropertyChanged("MediaOrangeButtonState");
        }

        /// <summary>
        /// Gets or sets the <see cref="NetworkGreenBlinking" />.
        /// </summary>
        public bool NetworkGreenBlinking
        {
            get
            {
                return _networkGreenBlinking;
            }

            set
            {
                if (_networkGreenBlinking != value)
                {
                    _networkGreenBlinking = value;
                    RaisePropertyChanged("NetworkGreenBlinking");
                    if (value)
                    {
                        // The green Network lamp gets its own 500 ms timer, independent of the
                        // other five.
                        _networkGreenTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 0, 0, 500) };
                        _networkGreenTimer.Tick += networkGreen_Tick;
                        _networkGreenTimer.Start();
                    }
                    else
                    {
                        if (_networkGreenTimer != null)
                        {
                            // Stopping keeps the green Network lamp in its last toggled state.
                            _networkGreenTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The <see cref="networkGreen_Tick" /> method.
        /// </summary>
        /// <param name="sender">The sender<see cref="object" />.</param>
        /// <param name="e">The e<see cref="System.EventArgs" />.</param>
        private void networkGreen_Tick(object sender, System.EventArgs e)
        {
            // Each flip runs through the NetworkGreenButtonState setter and so reaches pin 4.
            if (NetworkGreenButtonState == ButtonState.ButtonOn)
            {
                NetworkGreenButtonState = ButtonState.ButtonOff;
            }
            else
            {
                NetworkGreenButtonState = ButtonState.ButtonOn;
            }
            RaisePropertyChanged("NetworkGreenButtonState");
        }

        /// <summary>
        /// Gets or sets the <see cref="NetworkOrangeBlinking" />.
        /// </summary>
        public bool NetworkOrangeBlinking
        {
            get
            {
                return _networkOrangeBlinking;
            }

            set
            {
                if (_networkOrangeBlinking != value)
                {
                    _networkOrangeBlinking = value;
                    RaisePropertyChanged("NetworkOrangeBlinking");
                    if (value)
                    {
                        // The orange Network lamp flashes at the same rate as the others, on a
                        // timer of its own.
                        _networkOrangeTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 0, 0, 500) };
                        _networkOrangeTimer.Tick += networkOrange_Tick;
                        _networkOrangeTimer.Start();
                    }
                    else
                    {
                        if (_networkOrangeTimer != null)
                        {
                            // Blinking can be turned off before it was ever on, which is why the
                            // timer is checked for null.
                            _networkOrangeTimer.Stop();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The <see cref="networkOrange_Tick" /> method.
        /// </summary>
        /// <param name="sender">The sender<see cref="object" />.</param>
        /// <param name="e">The e<see cref="System.EventArgs" />.</param>
        private void networkOrange_Tick(object sender, System.EventArgs e)
        {
            // Each flip runs through NetworkOrangeButtonState and so reaches pin 5, with the
            // opacity notification.
            if (NetworkOrangeButtonState == ButtonState.ButtonOn)
            {
                NetworkOrangeButtonState = ButtonState.ButtonOff;
            }
            else
            {
                NetworkOrangeButtonState = ButtonState.ButtonOn;
            }
            RaisePropertyChanged("NetworkOrangeButtonState");
        }

        /// <summary>
        /// Gets or sets the Model
        /// </summary>
        public MainWindowModel Model { get; set; }

        /// <summary>
        /// Defines the ButtonState
        /// </summary>
        public enum ButtonState
        {
            /// <summary>
            /// As the zero value, ButtonOff is what the state fields hold before anything sets
            /// them.
            /// </summary>
            ButtonOff = 0,
            /// <summary>
            /// ButtonOn is the only value for which the setters pass true to SetPin, and the only
            /// one the tick handlers switch off.
            /// </summary>
            ButtonOn = 1
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
        /// </summary>
        public MainWindowViewModel()
        {
            // The limit-directory methods dereference Model and so rely on this assignment. Since
            // the Model setter is public, setting it to null later would make them throw
            // NullReferenceException.
            Model = new MainWindowModel();
        }

        public void AddLimitDirectory(string dir)
        {
            // The Contains check keeps duplicates out: adding the same path twice leaves one
            // entry.
            if (!Model.LimitDirectories.Contains(dir))
            {
                Model.LimitDirectories.Add(dir);
            }
        }

        public void RemoveLimitDirectory(string dir)
        {
            // Removing a path that is not in the list does nothing.
            if (Model.LimitDirectories.Contains(dir))
            {
                Model.LimitDirectories.Remove(dir);
            }
        }

        public void ClearLimitDirectories()
        {
            // Clears the model's existing list in place rather than replacing it, so any code that
            // holds the same collection sees it emptied.
            Model.LimitDirectories.Clear();
        }
    }
}
