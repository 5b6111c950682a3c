/*
 * Holds the settings of an orbit chart: one channel for the X axis and one for the Y axis, each
 * with a colour and a filter checkbox, plus a chart-level orbit colour picked from a fixed
 * palette. The state is kept in two forms that mirror each other: the selection properties the
 * view binds to, and OrbitChannelItems, the form that is saved. Setters rebuild the items from the
 * selections, and loading rebuilds the selections from the items. The _isSyncingSelections flag
 * stops either direction from setting off the other. LoadFromChartSettings restores a
 * ChartSettings, CreateLocalSettings writes one back, and edits made after loading call
 * OnSettingsChanged.
 */
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Configurations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ValueType = DataAcquisition.Models.ValueType;

namespace DataAcquisition.ViewModels
{
	public class OrbitChartSettingsViewModel : BaseChartSettingsViewModel, IConfigurationViewModel
	{
		private bool _isFilterSignalXEnabled;
		private bool _isFilterSignalYEnabled;
		private string _selectedSignalX;
		private string _selectedSignalY;
		/// <summary>
		/// Guard for the two sync directions: while it is true, the selection and filter setters
		/// store and notify but do not rebuild OrbitChannelItems or report a change.
		/// </summary>
		private bool _isSyncingSelections;
		/// <summary>
		/// Set once the first load, or the fallback reset, has finished; until then collection
		/// changes are not reported as settings changes, and InitializeAfterLoadAsync still has
		/// work to do.
		/// </summary>
		private bool _settingsLoaded;
		public Color OrbitColor
		{
			get => _orbitColor;
			set
			{
				if (_orbitColor != value)
				{
					_orbitColor = value;
					OnPropertyChanged(nameof(OrbitColor));
					OnPropertyChanged(nameof(OrbitColorBrush));

					// Update radio button selection
					ResetAllColorSelections();

					OnSettingsChanged();
				}
			}
		}

		public SolidColorBrush OrbitColorBrush
		{
			get
			{
				var brush = new SolidColorBrush(_orbitColor);
				brush.Freeze();
				return brush;
			}
		}

		// Individual color setters (same pattern as Simple Line)
		public bool IsOrbitColorBlue
		{
			get => ColorsAreEqual(_orbitColor, "#0064C8");
			// Only a true value acts, because unchecking a radio button should not change the
			// colour; the colour that gets checked sets itself.
			set { if (value) SetOrbitColor("#0064C8"); }
		}

		public bool IsOrbitColorLightBlue
		{
			get => ColorsAreEqual(_orbitColor, "#1976D2");
			set { if (value) SetOrbitColor("#1976D2"); }
		}

		public bool IsOrbitColorCyan
		{
			get => ColorsAreEqual(_orbitColor, "#00ACC1");
			set { if (value) SetOrbitColor("#00ACC1"); }
		}

		public bool IsOrbitColorGreen
		{
			get => ColorsAreEqual(_orbitColor, "#2E7D32");
			set { if (value) SetOrbitColor("#2E7D32"); }
		}

		public bool IsOrbitColorLime
		{
			get => ColorsAreEqual(_orbitColor, "#7CB342");
			set { if (value) SetOrbitColor("#7CB342"); }
		}

		public bool IsOrbitColorTeal
		{
			get => ColorsAreEqual(_orbitColor, "#009688");
			set { if (value) SetOrbitColor("#009688"); }
		}

		public bool IsOrbitColorRed
		{
			get => ColorsAreEqual(_orbitColor, "#E53935");
			set { if (value) SetOrbitColor("#E53935"); }
		}

		public bool IsOrbitColorOrange
		{
			get => ColorsAreEqual(_orbitColor, "#FB8C00");
			set { if (value) SetOrbitColor("#FB8C00"); }
		}

		public bool IsOrbitColorYellow
		{
			get => ColorsAreEqual(_orbitColor, "#FDD835");
			set { if (value) SetOrbitColor("#FDD835"); }
		}

		public bool IsOrbitColorPurple
		{
			get => ColorsAreEqual(_orbitColor, "#8E24AA");
			set { if (value) SetOrbitColor("#8E24AA"); }
		}

		public bool IsOrbitColorPink
		{
			get => ColorsAreEqual(_orbitColor, "#D81B60");
			set { if (value) SetOrbitColor("#D81B60"); }
		}

		public bool IsOrbitColorGray
		{
			get => ColorsAreEqual(_orbitColor, "#455A64");
			set { if (value) SetOrbitColor("#455A64"); }
		}

		public bool IsOrbitColorBlack
		{
			get => ColorsAreEqual(_orbitColor, "#212121");
			set { if (value) SetOrbitColor("#212121"); }
		}

		/// <summary>
		/// A string that fails to parse is swallowed, and the current colour is kept.
		/// </summary>
		private void SetOrbitColor(string hexColor)
		{
			try
			{
				OrbitColor = (Color)ColorConverter.ConvertFromString(hexColor);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Raises change notifications for all 13 palette flags, so that each radio button reads
		/// its state again from the current orbit colour.
		/// </summary>
		private void ResetAllColorSelections()
		{
			// Notify all radio buttons that their state has changed
			OnPropertyChanged(nameof(IsOrbitColorBlue));
			OnPropertyChanged(nameof(IsOrbitColorLightBlue));
			OnPropertyChanged(nameof(IsOrbitColorCyan));
			OnPropertyChanged(nameof(IsOrbitColorGreen));
			OnPropertyChanged(nameof(IsOrbitColorLime));
			OnPropertyChanged(nameof(IsOrbitColorTeal));
			OnPropertyChanged(nameof(IsOrbitColorRed));
			OnPropertyChanged(nameof(IsOrbitColorOrange));
			OnPropertyChanged(nameof(IsOrbitColorYellow));
			OnPropertyChanged(nameof(IsOrbitColorPurple));
			OnPropertyChanged(nameof(IsOrbitColorPink));
			OnPropertyChanged(nameof(IsOrbitColorGray));
			OnPropertyChanged(nameof(IsOrbitColorBlack));
		}

		/// <summary>
		/// Compares only R, G and B, so a stored colour with a different alpha still matches its
		/// palette entry; for example, #800064C8 counts as the "#0064C8" blue.
		/// </summary>
		private bool ColorsAreEqual(Color color, string hexColor)
		{
			try
			{
				var targetColor = (Color)ColorConverter.ConvertFromString(hexColor);
				return color.R == targetColor.R &&
					   color.G == targetColor.G &&
					   color.B == targetColor.B;
			}
			catch
			{
				return false;
			}
		}

		private Color _colorSignalX = Colors.Red;
		private Color _colorSignalY = Colors.Blue;
		/// <summary>
		/// (0, 100, 200) is #0064C8 in hex, so IsOrbitColorBlue reads true before any settings
		/// load.
		/// </summary>
		private Color _orbitColor = Color.FromRgb(0, 100, 200); // Default to blue
																// Main Filter Settings
		// The base chart settings' own value, which the saved settings read.
		public override bool IsFilterActive
		{
			get => base.IsFilterActive;
			set
			{
				// Turning the filter off clears both signal checkboxes before disabling them, so
				// an item can never stay filter-selected while the main filter is off.
				if (base.IsFilterActive != value)
				{
					base.IsFilterActive = value;

					// Enable/disable checkboxes based on IsFilterActive
					if (!value)
					{
						// When main filter is disabled, disable all signal checkboxes
						IsFilterSignalXChecked = false;
						IsFilterSignalYChecked = false;
						IsFilterSignalXEnabled = false;
						IsFilterSignalYEnabled = false;
					}
					else
					{
						// When main filter is enabled, enable signal checkboxes
						IsFilterSignalXEnabled = true;
						IsFilterSignalYEnabled = true;
					}
				}
			}
		}
		private bool _isFilterSignalXChecked;
		public bool IsFilterSignalXChecked
		{
			get => _isFilterSignalXChecked;
			set
			{
				if (_isFilterSignalXChecked != value)
				{
					_isFilterSignalXChecked = value;
					OnPropertyChanged(nameof(IsFilterSignalXChecked));
					// While syncing, only the backing value and its notification change;
					// OrbitChannelItems stays as it is.
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		private bool _isFilterSignalYChecked;
		public bool IsFilterSignalYChecked
		{
			get => _isFilterSignalYChecked;
			set
			{
				if (_isFilterSignalYChecked != value)
				{
					_isFilterSignalYChecked = value;
					OnPropertyChanged(nameof(IsFilterSignalYChecked));
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}
		/// <summary>
		/// Collection with channels selected for orbit (2 orbits, X and Y)
		/// </summary>
		public ObservableCollection<OrbitChannelConfigItem> OrbitChannelItems { get; } = new ObservableCollection<OrbitChannelConfigItem>();

		// CONSTRUCTOR
		public OrbitChartSettingsViewModel(
			IUnifiedCacheService unifiedCache,
			IChannelCacheService channelCacheService,
			IChartSettingsCacheService chartSettingsCache,
			IProjectManagerService projectManagerService,
			IPauseManagerService pauseManagerService,
			ITaskCacheService taskCacheService,
			BaseChartViewModel parentChart = null) : base(ChartType.Orbit, unifiedCache, channelCacheService, chartSettingsCache, projectManagerService, taskCacheService, pauseManagerService, parentChart)
		{
			// Initialize filter names and types for Orbit chart

			// Set filter names for Orbit charts
			FilterNameList.Clear();
			// Refills the filter name and type lists from the application constants, replacing
			// whatever the base constructor put there.
			foreach (string name in Constants.ApplicationConstants.FilterConstants.Names.AllNames)
			{
				FilterNameList.Add(name);
			}

			// Set filter types
			FilterTypeList.Clear();
			foreach (string type in Constants.ApplicationConstants.FilterConstants.Types.AllTypes)
			{
				FilterTypeList.Add(type);
			}

			// Subscribe to OrbitChannelItems collection changes for auto-save
			OrbitChannelItems.CollectionChanged += (s, e) =>
			{
				// Don't trigger async save during loading
				if (_isLoadingSettings || !_settingsLoaded)
					return;

				// The collection is rebuilt by a Clear followed by one Add per signal, so one user
				// edit can raise several of these calls; loading is excluded by the two flags
				// checked above.
				OnSettingsChanged();
			};
		}

		// === SELECTED SIGNALS ===
		public string SelectedSignalX
		{
			get => _selectedSignalX;
			set
			{
				// SetProperty returns true only when the value actually changed, so assigning the
				// same channel again does not rebuild the items.
				if (SetProperty(ref _selectedSignalX, value))
				{
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		public string SelectedSignalY
		{
			get => _selectedSignalY;
			set
			{
				if (SetProperty(ref _selectedSignalY, value))
				{
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		// === FILTER CHECKBOXES ===
		public bool IsFilterSignalXEnabled
		{
			get => _isFilterSignalXEnabled;
			set
			{
				// The Checked flag, not this enabled flag, is what gets stored as each item's
				// IsFilterSelected.
				if (SetProperty(ref _isFilterSignalXEnabled, value))
				{
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		public bool IsFilterSignalYEnabled
		{
			get => _isFilterSignalYEnabled;
			set
			{
				if (SetProperty(ref _isFilterSignalYEnabled, value))
				{
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		// === SIGNAL COLORS ===
		public Color ColorSignalX
		{
			get => _colorSignalX;
			set
			{
				if (SetProperty(ref _colorSignalX, value))
				{
					// The brush is computed from the colour, so its binding has to be told
					// separately that it changed.
					OnPropertyChanged(nameof(ColorSignalXBrush));
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		public Color ColorSignalY
		{
			get => _colorSignalY;
			set
			{
				if (SetProperty(ref _colorSignalY, value))
				{
					OnPropertyChanged(nameof(ColorSignalYBrush));
					if (!_isSyncingSelections)
					{
						UpdateOrbitChannelItemsFromSelections();
						OnSettingsChanged();
					}
				}
			}
		}

		public SolidColorBrush ColorSignalXBrush
		{
			get
			{
				var brush = new SolidColorBrush(_colorSignalX);
				brush.Freeze();
				return brush;
			}
		}

		public SolidColorBrush ColorSignalYBrush
		{
			get
			{
				var brush = new SolidColorBrush(_colorSignalY);
				brush.Freeze();
				return brush;
			}
		}

		/// <summary>
		/// Orbit configuration item model
		/// </summary>
		public class OrbitChannelConfigItem : BaseViewModel
		{
			/// <summary>
			/// YAxis and FunctionType start at "Primary" and "Raw", and
			/// UpdateOrbitChannelItemsFromSelections never sets them, so every rebuilt item carries
			/// these two defaults.
			/// </summary>
			private string _channelName;
			private string _axis;
			private string _yAxis = "Primary";
			private string _functionType = "Raw";
			private bool _isFilterSelected;
			private Color _color;
			public string ChannelName
			{
				get => _channelName;
				set => SetProperty(ref _channelName, value);
			}
			/// <summary>
			/// Orbit axis = X or Y
			/// </summary>
			public string Axis
			{
				get => _axis;
				set => SetProperty(ref _axis, value);
			}            
			/// <summary>
			/// Should this channel be used as filter input?
			/// </summary>
			public bool IsFilterSelected
			{
				get => _isFilterSelected;
				set => SetProperty(ref _isFilterSelected, value);
			}
			public Color Color
			{
				get => _color;
				set
				{
					if (SetProperty(ref _color, value))
						OnPropertyChanged(nameof(ColorBrush));
				}
			}
			/// <summary>
			/// Y-axis assignment: "Primary" or "Secondary"
			/// </summary>
			public string YAxis
			{
				get => _yAxis;
				set => SetProperty(ref _yAxis, value);
			}

			/// <summary>
			/// Function type to apply to the data
			/// </summary>
			public string FunctionType
			{
				get => _functionType;
				set => SetProperty(ref _functionType, value);
			}

			public SolidColorBrush ColorBrush
			{
				get
				{
					// A new frozen brush is built on each read; a frozen brush cannot be modified
					// and can be used from any thread.
					var brush = new SolidColorBrush(_color);
					brush.Freeze();
					return brush;
				}
			}
		}

		/// <summary>
		/// Load settings from ChartSettings (called after base.LoadSettings())
		/// </summary>
		public override void LoadFromChartSettings(ChartSettings settings)
		{
			// With no settings to load, the chart falls back to empty X and Y selections with
			// default colours, and still counts as loaded.
			if (settings == null)
			{
				InitializeOrbitSpecificProperties();
				_settingsLoaded = true;
				return;
			}

			try
			{
				_isLoadingSettings = true;

				// Load filter settings if present
				if (settings.Filter != null)
				{
					IsFilterActive = settings.Filter.IsActive;

					if (IsFilterActive)
					{
						SelectedFilterName = settings.Filter.FilterName;
						SelectedFilterType = settings.Filter.FilterType;
						// "F0" rounds to a whole number, so a stored 12.7 shows as "13"; zero or a
						// negative value leaves the field empty.
						LowerFrequency = settings.Filter.LowerFrequency > 0 ? settings.Filter.LowerFrequency.ToString("F0") : string.Empty;
						UpperFrequency = settings.Filter.UpperFrequency > 0 ? settings.Filter.UpperFrequency.ToString("F0") : string.Empty;
					}
					else
					{
						ClearFilterFields();
					}
				}

				// Get the correct task (consistent with BaseViewModel)
				string taskToLoad = settings.LastUsedTask ?? CurrentTask;

				// Load orbit channels FIRST (this will determine filter checkbox states)
				if (!string.IsNullOrEmpty(taskToLoad) &&
					settings.ChannelsByTask != null &&
					settings.ChannelsByTask.TryGetValue(taskToLoad, out var channelConfigs) &&
					channelConfigs.Any())
				{
					OrbitChannelItems.Clear();

					foreach (var orbitChannel in channelConfigs)
					{
						// The axis comes back out of the ChannelId that CreateLocalSettings wrote:
						// "Orbit_X_…" contains "_X_" and maps to X, while "Orbit_Y_…", any other
						// id or a null id maps to Y.
						string axis = orbitChannel.ChannelId?.Contains("_X_") == true ? "X" : "Y";
						Color color = axis == "X" ? Colors.Red : Colors.Blue;

						if (!string.IsNullOrEmpty(orbitChannel.Color))
						{
							try
							{
								// A stored colour that cannot be parsed keeps the axis default of
								// red for X or blue for Y.
								color = (Color)ColorConverter.ConvertFromString(orbitChannel.Color);
							}
							catch { }
						}						

						var orbitConfig = new OrbitChannelConfigItem
						{
							ChannelName = orbitChannel.ChannelName ?? "None",
							Axis = axis,
							Color = color,
							IsFilterSelected = orbitChannel.IsFilterSelected,  // Load original value
							YAxis = orbitChannel.YAxis ?? "Primary",
							FunctionType = orbitChannel.FunctionType ?? "Raw"
						};

						OrbitChannelItems.Add(orbitConfig);
					}
				}
				else
				{
					// This branch is reached when LastUsedTask and CurrentTask give a null or
					// empty key, when the task is missing, or when its list is empty. An empty
					// LastUsedTask is not null, so it does not fall back to CurrentTask.
					OrbitChannelItems.Clear();
					// The selections are cleared through their fields, with the guard set, so no
					// rebuild or change report follows.
					_isSyncingSelections = true;
					_selectedSignalX = null;
					_selectedSignalY = null;
					OnPropertyChanged(nameof(SelectedSignalX));
					OnPropertyChanged(nameof(SelectedSignalY));
					_isSyncingSelections = false;
				}

				// Now sync UI controls to channel items (this sets checkbox states)
				Application.Current.Dispatcher.Invoke(() =>
				{
					// Dispatcher.Invoke runs this synchronously on the UI thread.
					// UpdateSelectionsFromOrbitChannelItems also sets and clears the guard itself,
					// so the flag is already false when this block ends.
					_isSyncingSelections = true;
					UpdateSelectionsFromOrbitChannelItems();
					_isSyncingSelections = false;
				});

				// Load orbit color from TypeSpecificSettings (chart-level)
				if (settings.TypeSpecificSettings != null &&
					settings.TypeSpecificSettings.TryGetValue("OrbitColor", out var colorObj))
				{
					try
					{
						// The value is read through ToString, so it works whether the dictionary
						// holds a string or another object that prints as a colour string. A
						// failed parse keeps the current orbit colour.
						OrbitColor = (Color)ColorConverter.ConvertFromString(colorObj.ToString());
					}
					catch
					{

					}
				}

				// Update checkbox enabled states based on filter options
				// IMPORTANT: Do this AFTER loading channels so checkbox states are preserved
				UpdateFilterCheckboxesState();
			}
			catch (Exception)
			{
				// On any failure during loading, the orbit-specific state is reset to empty
				// selections and default colours instead of being left half loaded.
				InitializeOrbitSpecificProperties();
			}
			finally
			{
				_isLoadingSettings = false;
				_settingsLoaded = true;
				// Setting the properties above raised change calls, so the unsaved flag is cleared
				// last; a freshly loaded chart starts out clean.
				SetHasUnsavedChanges(false);
			}
		}		
			

		/// <summary>
		/// Create local settings for orbit chart
		/// </summary>
		public override ChartSettings CreateLocalSettings()
		{
			// The base settings are built first and extended here. If any step below throws, the
			// exception is swallowed and the settings are returned as far as they got.
			var settings = base.CreateLocalSettings();

			try
			{
				// 1. Convert OrbitChannelItems to ChannelConfig
				var orbitChannels = new List<ChannelConfig>();

				foreach (var item in OrbitChannelItems)
				{
					// Items with no channel, or with the "None" placeholder that loading uses for
					// a missing name, are not written.
					if (!string.IsNullOrEmpty(item.ChannelName) && item.ChannelName != "None")
					{
						// NOTE: ChannelConfig does not have Axis property - store it in ChannelId
						// For orbit, we need to store which axis (X or Y) each channel belongs to
						var config = new ChannelConfig
						{
							ChannelName = item.ChannelName,							
							Color = $"#{item.Color.A:X2}{item.Color.R:X2}{item.Color.G:X2}{item.Color.B:X2}",
							IsFilterSelected = item.IsFilterSelected,
							YAxis = item.YAxis,
							FunctionType = item.FunctionType,
							// Generate a unique ChannelId for orbit axis
							ChannelId = $"Orbit_{item.Axis}_{Guid.NewGuid():N}"
						};
						orbitChannels.Add(config);
					}
				}

				// 2. Save orbit channels for current task
				if (!string.IsNullOrEmpty(CurrentTask))
				{
					// Only the current task's entry is replaced; lists saved for other tasks stay
					// in the dictionary as they are.
					settings.ChannelsByTask[CurrentTask] = orbitChannels;
				}

				// 3. Save LastUsedTask
				settings.LastUsedTask = CurrentTask;

				// 4. Save TypeSpecificSettings (orbit-specific properties)
				if (settings.TypeSpecificSettings == null)
				{
					settings.TypeSpecificSettings = new Dictionary<string, object>();
				}

				// Save orbit color
				settings.TypeSpecificSettings["OrbitColor"] =
					$"#{OrbitColor.A:X2}{OrbitColor.R:X2}{OrbitColor.G:X2}{OrbitColor.B:X2}";
			}
			catch (Exception)
			{
			}

			return settings;
		}

		/// <summary>
		/// Rebuilds the collection from the current selections: an X item and then a Y item, each
		/// added only when its channel name is non-empty, giving zero to two items. Their colour
		/// and IsFilterSelected come from the Color and Checked properties.
		/// </summary>
		private void UpdateOrbitChannelItemsFromSelections()
		{
			if (_isSyncingSelections)
				return;

			// Sync UI controls to OrbitChannelItems based on SelectedSignalX/Y and current UI state
			OrbitChannelItems.Clear();

			if (!string.IsNullOrEmpty(SelectedSignalX))
			{
				OrbitChannelItems.Add(new OrbitChannelConfigItem
				{
					ChannelName = SelectedSignalX,
					Axis = "X",
					Color = ColorSignalX,
					IsFilterSelected = IsFilterSignalXChecked
				});
			}

			if (!string.IsNullOrEmpty(SelectedSignalY))
			{
				OrbitChannelItems.Add(new OrbitChannelConfigItem
				{
					ChannelName = SelectedSignalY,
					Axis = "Y",
					Color = ColorSignalY,
					IsFilterSelected = IsFilterSignalYChecked
				});
			}
		}

		/// <summary>
		/// Reads the first X item and the first Y item. A missing axis gives a null channel, red
		/// for X or blue for Y, and an unchecked filter. Values go straight into the fields, so no
		/// setter rebuilds the collection that is being read; notifications are raised afterwards
		/// for every bound property.
		/// </summary>
		private void UpdateSelectionsFromOrbitChannelItems()
		{
			// Sync OrbitChannelItems to UI controls
			_isSyncingSelections = true;

			var xItem = OrbitChannelItems.FirstOrDefault(i => i.Axis == "X");
			var yItem = OrbitChannelItems.FirstOrDefault(i => i.Axis == "Y");

			_selectedSignalX = xItem?.ChannelName;
			_colorSignalX = xItem?.Color ?? Colors.Red;
			_isFilterSignalXChecked = xItem?.IsFilterSelected ?? false;

			_selectedSignalY = yItem?.ChannelName;
			_colorSignalY = yItem?.Color ?? Colors.Blue;
			_isFilterSignalYChecked = yItem?.IsFilterSelected ?? false;

			OnPropertyChanged(nameof(SelectedSignalX));
			OnPropertyChanged(nameof(SelectedSignalY));
			OnPropertyChanged(nameof(ColorSignalX));
			OnPropertyChanged(nameof(ColorSignalY));
			OnPropertyChanged(nameof(ColorSignalXBrush));
			OnPropertyChanged(nameof(ColorSignalYBrush));
			OnPropertyChanged(nameof(IsFilterSignalXEnabled));
			OnPropertyChanged(nameof(IsFilterSignalYEnabled));
			OnPropertyChanged(nameof(IsFilterSignalXChecked));
			OnPropertyChanged(nameof(IsFilterSignalYChecked));

			_isSyncingSelections = false;
		}

		/// <summary>
		/// Empties the collection and resets the channels, signal colours and enabled flags through
		/// their fields, then notifies each of them, all under the guard so nothing gets rebuilt or
		/// reported.
		/// </summary>
		private void InitializeOrbitChannelItems()
		{
			OrbitChannelItems.Clear();
			_isSyncingSelections = true;

			_selectedSignalX = null;
			_selectedSignalY = null;
			_colorSignalX = Colors.Red;
			_colorSignalY = Colors.Blue;
			_isFilterSignalXEnabled = false;
			_isFilterSignalYEnabled = false;

			OnPropertyChanged(nameof(SelectedSignalX));
			OnPropertyChanged(nameof(SelectedSignalY));
			OnPropertyChanged(nameof(ColorSignalX));
			OnPropertyChanged(nameof(ColorSignalY));
			OnPropertyChanged(nameof(ColorSignalXBrush));
			OnPropertyChanged(nameof(ColorSignalYBrush));
			OnPropertyChanged(nameof(IsFilterSignalXEnabled));
			OnPropertyChanged(nameof(IsFilterSignalYEnabled));

			_isSyncingSelections = false;
		}

		// === HELPER: Initialize orbit-specific properties ===
		private void InitializeOrbitSpecificProperties()
		{
			InitializeOrbitChannelItems();
			_settingsLoaded = true;
		}

		/// <summary>
		/// Does work only if no load has run yet; the reset then runs on a thread-pool thread
		/// through Task.Run.
		/// </summary>
		public async Task InitializeAfterLoadAsync()
		{
			if (!_settingsLoaded)
			{
				await Task.Run(() =>
				{
					InitializeOrbitSpecificProperties();
				});
			}
		}

		public override void Cleanup()
		{
			// The items are cleared before the base cleanup runs.
			OrbitChannelItems.Clear();
			base.Cleanup();
		}
	}
}
