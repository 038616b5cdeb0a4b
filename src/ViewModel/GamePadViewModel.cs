/*
 * Backs the editor for one gamepad slot, identified by a one-based index. It loads that slot's
 * stored state into bindable properties and lets the user assign each of fourteen roles to one of
 * fourteen selectable buttons. Each role property holds an entry of GamepadButtons, and a stored
 * mapping value is turned into an entry by casting it to int and subtracting one. Saving and
 * resetting both open a confirmation dialog first. On Yes, the callback rebuilds the slot's
 * GamepadState, removes all sessions, saves the settings and, only if that succeeds, reconfigures
 * the gamepads.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using DroidJoyServer.Setting;
using DroidJoyServer.Gamepad;
using DroidJoyServer.Connection.Session;
using DroidJoyServer.Model;
using DroidJoyServer.Message;
using DroidJoyServer.Enum;

namespace DroidJoyServer.ViewModel
{
	/// <summary>
	/// View model for a single slot; each instance reads and writes only the GamepadStates entry at
	/// its own index minus one.
	/// </summary>
	public class GamePadViewModel : ViewModelBase
	{
		/// <summary>
		/// One-based slot number; every GamepadStates lookup subtracts one, so slot 2 reads and
		/// writes GamepadStates[1].
		/// </summary>
		private readonly int _gamepadIndex;
		private readonly ISettingsManager _settingsManager;
		private readonly IGamepadManager _gamepadManager;
		private readonly SessionManager _sessionManager;
		private readonly MessageManager _messageManager;

		/// <summary>
		/// Fixed list of fourteen choices built once in InitGamepadButtons; the role properties
		/// point at its entries, and lookups only line up if position i holds the button whose type
		/// casts to i + 1.
		/// </summary>
		private ObservableCollection<GamepadButton> gamepadButtons;

		/// <summary>
		/// False only for the first slot, which InitGamepadView always shows as plugged in, so that
		/// slot's toggle cannot be changed.
		/// </summary>
		private bool pluggedEnabled;
		private bool pluggedIn;
		private bool isXInputActive;

		/// <summary>
		/// Each holds the GamepadButtons entry chosen for one role; SaveCurrentConfig stores that
		/// entry's GamepadButtonType as the role's value.
		/// </summary>
		private GamepadButton shoulderLeftIndex;
		private GamepadButton shoulderRightIndex;
		private GamepadButton volumeLeftIndex;
		private GamepadButton volumeRightIndex;
		private GamepadButton triggerLeftIndex;
		private GamepadButton triggerRightIndex;
		private GamepadButton menuButtonIndex;
		private GamepadButton startButtonIndex;
		private GamepadButton buttonAIndex;
		private GamepadButton buttonBIndex;
		private GamepadButton buttonXIndex;
		private GamepadButton buttonYIndex;
		private GamepadButton buttonCIndex;
		private GamepadButton buttonZIndex;

		/// <summary>
		/// The service instances are fetched before Init runs because InitGamepadView reads the
		/// current settings through _settingsManager.
		/// </summary>
		public GamePadViewModel(int gamepadIndex) 
		{
			_gamepadIndex = gamepadIndex;
			_settingsManager = SettingsManager.GetInstance();
			_gamepadManager = GamepadManager.GetInstance();
			_sessionManager = SessionManager.GetInstance(_gamepadManager);
			_messageManager = MessageManager.GetInstance();

			Init();
		}

		/// <summary>
		/// Unlike the role setters, this setter and the two plugged setters below raise
		/// PropertyChanged even when the same value is assigned.
		/// </summary>
		public ObservableCollection<GamepadButton> GamepadButtons {
			get { return gamepadButtons; }
			set {
				gamepadButtons = value;
				RaisePropertyChanged("GamepadButtons");
			}
		}

		public bool PluggedEnabled {
			get { return pluggedEnabled; }
			set {
				pluggedEnabled = value;
				RaisePropertyChanged("PluggedEnabled");
			}
		}

		public bool PluggedIn {
			get { return pluggedIn; }
			set {
				pluggedIn = value;
				RaisePropertyChanged("PluggedIn");
			}
		}

		/// <summary>
		/// Assigning the value already held returns early, so no PropertyChanged is raised.
		/// </summary>
		public bool IsXInputActive {
			get { return isXInputActive; }
			set {
				if (isXInputActive == value)
					return;
				isXInputActive = value;
				RaisePropertyChanged("IsXInputActive");
			}
		}

		/// <summary>
		/// Like every role setter below, assigning the value already held returns early without
		/// raising PropertyChanged.
		/// </summary>
		public GamepadButton ShoulderLeftIndex {
			get { return shoulderLeftIndex; }
			set	{
				if (shoulderLeftIndex == value)
					return;
				shoulderLeftIndex = value;
				RaisePropertyChanged("ShoulderLeftIndex");
			}
		}

		public GamepadButton ShoulderRightIndex {
			get { return shoulderRightIndex; }
			set	{
				if (shoulderRightIndex == value)
					return;
				shoulderRightIndex = value;
				RaisePropertyChanged("ShoulderRightIndex");
			}
		}

		public GamepadButton VolumeLeftIndex {
			get { return volumeLeftIndex; }
			set	{
				if (volumeLeftIndex == value)
					return;
				volumeLeftIndex = value;
				RaisePropertyChanged("VolumeLeftIndex");
			}
		}

		public GamepadButton VolumeRightIndex {
			get { return volumeRightIndex; }
			set	{
				if (volumeRightIndex == value)
					return;
				volumeRightIndex = value;
				RaisePropertyChanged("VolumeRightIndex");
			}
		}

		public GamepadButton TriggerLeftIndex {
			get { return triggerLeftIndex; }
			set	{
				if (triggerLeftIndex == value)
					return;
				triggerLeftIndex = value;
				RaisePropertyChanged("TriggerLeftIndex");
			}
		}

		public GamepadButton TriggerRightIndex {
			get { return triggerRightIndex; }
			set	{
				if (triggerRightIndex == value)
					return;
				triggerRightIndex = value;
				RaisePropertyChanged("TriggerRightIndex");
			}
		}

		public GamepadButton MenuButtonIndex {
			get { return menuButtonIndex; }
			set	{
				if (menuButtonIndex == value)
					return;
				menuButtonIndex = value;
				RaisePropertyChanged("MenuButtonIndex");
			}
		}

        public GamepadButton StartButtonIndex {
			get { return startButtonIndex; }
			set {
				if (startButtonIndex == value)
					return;
				startButtonIndex = value;
				RaisePropertyChanged("StartButtonIndex");
			}
		}

		public GamepadButton ButtonAIndex {
			get { return buttonAIndex; }
			set {
				if (buttonAIndex == value)
					return;
				buttonAIndex = value;
				RaisePropertyChanged("ButtonAIndex");
			}
		}

		public GamepadButton ButtonBIndex {
			get { return buttonBIndex; }
			set	{
				if (buttonBIndex == value)
					return;
				buttonBIndex = value;
				RaisePropertyChanged("ButtonBIndex");
			}
		}

		public GamepadButton ButtonXIndex {
			get { return buttonXIndex; }
			set {
				if (buttonXIndex == value)
					return;
				buttonXIndex = value;
				RaisePropertyChanged("ButtonXIndex");
			}
		}

		public GamepadButton ButtonYIndex {
			get { return buttonYIndex; }
			set	{
				if (buttonYIndex == value)
					return;
				buttonYIndex = value;
				RaisePropertyChanged("ButtonYIndex");
			}
		}

		public GamepadButton ButtonCIndex {
			get { return buttonCIndex; }
			set	{
				if (buttonCIndex == value)
					return;
				buttonCIndex = value;
				RaisePropertyChanged("ButtonCIndex");
			}
		}

		public GamepadButton ButtonZIndex {
			get { return buttonZIndex; }
			set {
				if (buttonZIndex == value)
					return;
				buttonZIndex = value;
				RaisePropertyChanged("ButtonZIndex");
			}
		}

		/// <summary>
		/// Executing this only opens the confirmation dialog; the settings change happens later in
		/// SaveConfigCallback.
		/// </summary>
		public ICommand SaveConfig	{ get; private set; }
		private void SaveConfigExecute() {
			_messageManager.DisplayConfirmSave(_gamepadIndex, SaveConfigCallback);
		}

		/// <summary>
		/// Called by the dialog for its notifications; returns false on every path.
		/// </summary>
		private bool SaveConfigCallback(TaskDialogInterop.IActiveTaskDialog dialog, TaskDialogInterop.VistaTaskDialogNotificationArgs args, object buttonClicked) {

			 // Only a ButtonClicked notification whose button id equals the Yes result triggers
			 // the save; any other notification or button leaves the settings untouched.
			 if (args.Notification.Equals(TaskDialogInterop.VistaTaskDialogNotification.ButtonClicked) && args.ButtonId.Equals((int)TaskDialogInterop.TaskDialogSimpleResult.Yes))
				 SaveCurrentConfig();

			return false;
		}

		/// <summary>
		/// Like SaveConfig, this only opens a confirmation; the reset runs in
		/// DefaultConfigCallback.
		/// </summary>
		public ICommand DefaultConfig { get; private set; }
		private void DefaultConfigExecute() {
			_messageManager.DisplayConfirmDefaultConfig(_gamepadIndex, DefaultConfigCallback);
		}

		private bool DefaultConfigCallback(TaskDialogInterop.IActiveTaskDialog dialog, TaskDialogInterop.VistaTaskDialogNotificationArgs args, object buttonClicked) {

			if (args.Notification.Equals(TaskDialogInterop.VistaTaskDialogNotification.ButtonClicked) && args.ButtonId.Equals((int)TaskDialogInterop.TaskDialogSimpleResult.Yes)) {
				// The default layout plugs in only the first slot and turns XInput on. Each role
				// gets the entry at its own type's value minus one, which is the button of that
				// same type when the list order holds.
				PluggedIn = _gamepadIndex.Equals((int)GamepadIndex.FIRST);
				IsXInputActive = true;
				ButtonAIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_A - 1];
				ButtonBIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_B - 1];
				ButtonXIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_X - 1];
				ButtonYIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_Y - 1];
				ShoulderLeftIndex = GamepadButtons[(int)GamepadButtonType.SHOULDER_LEFT - 1];
				ShoulderRightIndex = GamepadButtons[(int)GamepadButtonType.SHOULDER_RIGHT - 1];
				MenuButtonIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_MENU - 1];
				StartButtonIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_START - 1];
				TriggerLeftIndex = GamepadButtons[(int)GamepadButtonType.TRIGGER_LEFT - 1];
				TriggerRightIndex = GamepadButtons[(int)GamepadButtonType.TRIGGER_RIGHT - 1];
				VolumeLeftIndex = GamepadButtons[(int)GamepadButtonType.VOLUME_LEFT - 1];
				VolumeRightIndex = GamepadButtons[(int)GamepadButtonType.VOLUME_RIGHT - 1];
				ButtonZIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_Z - 1];
				ButtonCIndex = GamepadButtons[(int)GamepadButtonType.BUTTON_C - 1];
				// The defaults are saved immediately, so they reach the settings and the gamepads
				// without a separate save.
				SaveCurrentConfig();
			}
				
			return false;
		}

		/// <summary>
		/// Builds the slot's state from the current properties, persists it and applies it; both
		/// dialog callbacks end here.
		/// </summary>
		private void SaveCurrentConfig() {

			GamepadSettings settings = _settingsManager.GetCurrentGamepadSettings();
			// Replaces this slot's whole state rather than editing it; Type is always written as
			// XINPUT, whatever IsXInputActive holds.
			settings.GamepadStates[_gamepadIndex - 1] = new GamepadState {
				Index = _gamepadIndex,
				PluggedIn = PluggedIn, 
				Type = GamepadType.XINPUT,
				Mapping = new ButtonMapping {
					Buttons = new List<Button>() {
						new Button {
							// Each Button pairs the role (Index) with the chosen entry's type
							// (Value). This list order is the positional order InitGamepadView
							// reads back, so reordering it here must be mirrored there.
							Index = (int)GamepadButtonType.BUTTON_A,
							Value = ButtonAIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_B,
							Value = ButtonBIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_X,
							Value = ButtonXIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_Y,
							Value = ButtonYIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.SHOULDER_LEFT,
							Value = ShoulderLeftIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.SHOULDER_RIGHT,
							Value = ShoulderRightIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_MENU,
							Value = MenuButtonIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_START,
							Value = StartButtonIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.TRIGGER_LEFT,
							Value = TriggerLeftIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.TRIGGER_RIGHT,
							Value = TriggerRightIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.VOLUME_LEFT,
							Value = VolumeLeftIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.VOLUME_RIGHT,
							Value = VolumeRightIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_Z,
							Value = ButtonZIndex.GamepadButtonType
						},
						new Button {
							Index = (int)GamepadButtonType.BUTTON_C,
							Value = ButtonCIndex.GamepadButtonType
						}
					}
				}
			};

			// Sessions are removed before the save is attempted, so they are gone whether or not
			// the save succeeds.
			_sessionManager.TryToRemoveAllSessions();
			// ConfigureGamepads runs only after a successful save; when the save fails, the error
			// message is shown and the gamepads are not reconfigured.
			if (_settingsManager.SaveGamepadSettings(settings)) {
				_gamepadManager.ConfigureGamepads(settings);
				return;
			}
			_messageManager.DisplayCouldNotSaveGamepadSettingsError();
		}

		private void Init() {
			InitViewModel();
		}

		/// <summary>
		/// The order matters: InitGamepadView indexes into GamepadButtons, so the list must exist
		/// first, and the commands are created last.
		/// </summary>
		private void InitViewModel() {
			InitGamepadButtons();
			InitGamepadView();
			InitRelayCommands();
		}

		private void InitGamepadButtons() {
			// Positions 0 to 13 here are what every GamepadButtons[... - 1] lookup in this class
			// resolves to; the first constructor argument counts 1 to 14 alongside them.
			// Thumbnails load from relative image paths.
			GamepadButtons = new ObservableCollection<GamepadButton>() {
				new GamepadButton(1, GamepadButtonType.BUTTON_A, new BitmapImage(new Uri("..\\Image\\Thumbnail\\action_thumbnail_a.png", UriKind.Relative))),
				new GamepadButton(2, GamepadButtonType.BUTTON_B, new BitmapImage(new Uri("..\\Image\\Thumbnail\\action_thumbnail_b.png", UriKind.Relative))),
				new GamepadButton(3, GamepadButtonType.BUTTON_X, new BitmapImage(new Uri("..\\Image\\Thumbnail\\action_thumbnail_x.png", UriKind.Relative))),
				new GamepadButton(4, GamepadButtonType.BUTTON_Y, new BitmapImage(new Uri("..\\Image\\Thumbnail\\action_thumbnail_y.png", UriKind.Relative))),
				new GamepadButton(5, GamepadButtonType.SHOULDER_LEFT, new BitmapImage(new Uri("..\\Image\\Thumbnail\\shoulder_thumbnail_left.png", UriKind.Relative))),
				new GamepadButton(6, GamepadButtonType.SHOULDER_RIGHT, new BitmapImage(new Uri("..\\Image\\Thumbnail\\shoulder_thumbnail_right.png", UriKind.Relative))),
				new GamepadButton(7, GamepadButtonType.BUTTON_MENU, new BitmapImage(new Uri("..\\Image\\Thumbnail\\thumbnail_menu.png", UriKind.Relative))),
				new GamepadButton(8, GamepadButtonType.BUTTON_START, new BitmapImage(new Uri("..\\Image\\Thumbnail\\thumbnail_start.png", UriKind.Relative))),
				new GamepadButton(9, GamepadButtonType.TRIGGER_LEFT, new BitmapImage(new Uri("..\\Image\\Thumbnail\\thumbnail_left_trigger.png", UriKind.Relative))),
				new GamepadButton(10, GamepadButtonType.TRIGGER_RIGHT, new BitmapImage(new Uri("..\\Image\\Thumbnail\\thumbnail_right_trigger.png", UriKind.Relative))),
				new GamepadButton(11, GamepadButtonType.VOLUME_LEFT, new BitmapImage(new Uri("..\\Image\\Thumbnail\\software_volume_thumbnail_left.png", UriKind.Relative))),
				new GamepadButton(12, GamepadButtonType.VOLUME_RIGHT, new BitmapImage(new Uri("..\\Image\\Thumbnail\\software_volume_thumbnail_right.png", UriKind.Relative))),
				new GamepadButton(13, GamepadButtonType.BUTTON_Z, new BitmapImage(new Uri("..\\Image\\Thumbnail\\action_thumbnail_z.png", UriKind.Relative))),
				new GamepadButton(14, GamepadButtonType.BUTTON_C, new BitmapImage(new Uri("..\\Image\\Thumbnail\\action_thumbnail_c.png", UriKind.Relative)))
			};
		}

		private void InitGamepadView() {
			// The slot is read by position, so slot 1 uses GamepadStates[0].
			GamepadState gamepadSettings = _settingsManager.GetCurrentGamepadSettings().GamepadStates[_gamepadIndex - 1];

			PluggedEnabled = !_gamepadIndex.Equals((int)GamepadIndex.FIRST);
			// The first slot shows as plugged in even when its stored flag is false, and
			// PluggedEnabled keeps the user from changing that.
			PluggedIn = _gamepadIndex.Equals((int)GamepadIndex.FIRST) || gamepadSettings.PluggedIn;
			IsXInputActive = gamepadSettings.Type.Equals(GamepadType.XINPUT);
			// Mapping.Buttons is read by position in the order SaveCurrentConfig writes it. For
			// example, a stored Value that casts to 3 at position 0 makes ButtonAIndex
			// GamepadButtons[2], the third entry, BUTTON_X. Values must cast to 1 through 14 to
			// land inside the list.
			ButtonAIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[0].Value - 1];
			ButtonBIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[1].Value - 1];
			ButtonXIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[2].Value - 1];
			ButtonYIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[3].Value - 1];
			ShoulderLeftIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[4].Value - 1];
			ShoulderRightIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[5].Value - 1];
			MenuButtonIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[6].Value - 1];
			StartButtonIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[7].Value - 1];
			TriggerLeftIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[8].Value - 1];
			TriggerRightIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[9].Value - 1];
			VolumeLeftIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[10].Value - 1];
			VolumeRightIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[11].Value - 1];
			ButtonZIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[12].Value - 1];
			ButtonCIndex = GamepadButtons[(int)gamepadSettings.Mapping.Buttons[13].Value - 1];
		}

		private void InitRelayCommands() {
			// Both commands can always execute; the predicate never disables them.
			SaveConfig = new RelayCommand(SaveConfigExecute, () => true);
			DefaultConfig = new RelayCommand(DefaultConfigExecute, () => true);
		}
	}
}
