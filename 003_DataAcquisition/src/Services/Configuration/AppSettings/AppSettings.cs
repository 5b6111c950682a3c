using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ValueType = DataAcquisition.Models.ValueType;

namespace DataAcquisition.Services.Configuration.AppSettings
{
	/// <summary>
	/// Root element name for the serialized settings file. Renaming it stops existing files from
	/// loading into this type.
	/// </summary>
	[XmlRoot("AppConfig")]
	public class AppSettings
	{
		/// <summary>
		/// Each section starts as a new instance, so consumers never see a null section on a fresh
		/// object.
		/// </summary>
		public GeneralSettings General { get; set; } = new GeneralSettings();
		public DataSettings DataSettings { get; set; } = new DataSettings();
		public DisplaySettings Display { get; set; } = new DisplaySettings();
		public HistorySettings History { get; set; } = new HistorySettings();
		public ApplicationConfig Application { get; set; } = new ApplicationConfig();
		public ProjectSetupConfig ProjectSetup { get; set; } = new ProjectSetupConfig();
		public ShaftVibrationConfig ShaftVibration { get; set; } = new ShaftVibrationConfig();
		public TaskAndSampleRateConfig TaskAndSampleRate { get; set; } = new TaskAndSampleRateConfig();

		public void SaveDataSources(Dictionary<string, DataSourceConfig> dataSources)
		{
		}

		public void UpdateDataSource(string sourceName, DataSourceConfig config)
		{
		}
	}

	/// <summary>
	/// Version, timestamp and user are captured when the object is constructed. A deserialized file
	/// overwrites them with its stored values.
	/// </summary>
	public class GeneralSettings
	{
		public string Version { get; set; } = "0.2.2";
		public DateTime LastModified { get; set; } = DateTime.Now;
		public string CreatedBy { get; set; } = Environment.UserName;
		public string LastOpenedProject { get; set; }
		public Dictionary<string, string> RecentProjects { get; set; } = new();
	}

	public class DataSettings
	{
		/// <summary>
		/// Task, channel and storage maps are keyed by name. Each name keeps one entry, and writing
		/// to an existing key replaces it.
		/// </summary>
		public Dictionary<string, TaskConfiguration> Tasks { get; set; } = new();
		public Dictionary<string, TaskConfiguration> SystemDefaultTasks { get; set; } = new();
		public Dictionary<string, List<ChannelConfig>> SystemDefaultChannelsByTask { get; set; } = new();
		public Dictionary<string, List<StorageConfig>> SystemDefaultStorageBySource { get; set; } = new();
		public Dictionary<string, DataSourceConfig> SystemDefaultDataSourcesByName { get; set; } = new();
		/// <summary>
		/// A new settings object names "NI" as its data source unless the loaded file says
		/// otherwise.
		/// </summary>
		public string DefaultDataSource { get; set; } = "NI";
		public Dictionary<string, DataSourceConfig> DataSourcesByName { get; set; } = new();
		public string CurrentTask { get; set; } = "";
		public TaskConfiguration CurrentTaskConfiguration { get; set; } = new();
		public Dictionary<string, List<ChannelConfig>> ChannelsByTask { get; set; } = new();
		public Dictionary<string, List<StorageConfig>> StorageBySource { get; set; } = new();
	}

	public class DisplaySettings
	{
		public List<ChartSettings> Charts { get; set; } = new();
		public List<List<string>> DockingGroups { get; set; } = new();
		public string Theme { get; set; } = "Light";

		/// <summary>
		/// Gets the layout type for a specific chart.
		/// A chart can have: Both Independent and Docking settings
		/// </summary>
		public ChartLayoutType GetLayoutType(string chartName)
		{
			// A name can match an independent chart, a docking group, both, or neither. Matching
			// is exact and case-sensitive.
			var isInIndependent = Charts.Any(c => c.Name == chartName);
			var isInGroup = DockingGroups.Any(group => group.Contains(chartName));

			return (isInIndependent, isInGroup) switch
			{
				(true, true) => ChartLayoutType.Both,
				(false, true) => ChartLayoutType.Docking,
				(true, false) => ChartLayoutType.Independent,
				_ => ChartLayoutType.None
			};
		}

		/// <summary>
		/// Gets all charts that have a specific layout type.
		/// Both = Charts that appear in both: Independent and Docking
		/// </summary>
		public List<ChartSettings> GetChartsByLayoutType(ChartLayoutType layoutType)
		{
			// The Independent and Docking branches test with HasFlag, so whether they also return
			// Both charts depends on the flag values in ChartLayoutType. The Both branch only
			// returns exact matches. Any other value returns an empty list.
			return layoutType switch
			{
				ChartLayoutType.Both => Charts.Where(c => GetLayoutType(c.Name) == ChartLayoutType.Both).ToList(),
				ChartLayoutType.Independent => Charts.Where(c => GetLayoutType(c.Name).HasFlag(ChartLayoutType.Independent)).ToList(),
				ChartLayoutType.Docking => Charts.Where(c => GetLayoutType(c.Name).HasFlag(ChartLayoutType.Docking)).ToList(),
				_ => new List<ChartSettings>()
			};
		}

		/// <summary>
		/// Gets charts that are NOT in any layout.
		/// </summary>
		public List<ChartSettings> GetUnassignedCharts()
		{
			// Only names in Charts are examined, so a docking group entry with no ChartSettings
			// never appears here.
			return Charts.Where(c => GetLayoutType(c.Name) == ChartLayoutType.None).ToList();
		}
	}

	public class ChartSettings
	{
		public string Name { get; set; } = "";
		public string Type { get; set; } = "";
		public string ChartId { get; set; }
		public ChartType ChartType { get; set; }
		public string Title { get; set; }
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public int ZIndex { get; set; }
		public bool IsMaximized { get; set; }
		public bool FilterAllChannels { get; set; }
		public string AllChannelsFilterColor { get; set; }
		public List<ChannelConfiguration> ChannelConfigurations { get; set; } = new();
		public ChartSizeSettings SizeSettings { get; set; } = new();
		/// <summary>
		/// Channels are stored per task, so switching tasks restores that task's channel list for
		/// this chart.
		/// </summary>
		public Dictionary<string, List<ChannelConfig>> ChannelsByTask { get; set; } = new();
		/// <summary>
		/// When loading, this is checked before the view model's current task, which lets a chart
		/// restore the task it was last saved with.
		/// </summary>
		public string LastUsedTask { get; set; }

		/// <summary>
		/// The axes settings
		/// </summary>
		public AxisSettings XAxis { get; set; } = new();
		public XYAxesSettings XYAxes { get; set; } = new();
		public AxisSettings YAxis { get; set; } = new();

		/// <summary>
		/// Axes range masks control which axes properties are actually stored and restored
		/// This prevents the old static RangesMask behavior from overriding newly set values
		/// </summary>
		public Dictionary<string, bool> AxesRangeMasks { get; set; } = new();

		/// <summary>
		/// Values are stored as object. The orbit chart writes its colour here as a "#AARRGGBB"
		/// string and reads it back through ToString.
		/// </summary>
		public Dictionary<string,object> TypeSpecificSettings { get; set; } = new();
		/// <summary>
		/// Enhanced filter settings for the chart
		/// </summary>
		public FilterSettings Filter { get; set; } = new();
	}

	/// <summary>
	/// Central place for chart size constraints and defaults
	/// </summary>
	public static class ChartSizeConstraints
	{
		/// <summary>
		/// Lower bounds for chart dimensions. A new ChartSizeSettings starts at the defaults below,
		/// 600 by 400.
		/// </summary>
		public const int MinWidth = 333;
		public const int MinHeight = 222;
		public const int DefaultWidth = 600;
		public const int DefaultHeight = 400;
	}

	public class ChartSizeSettings
	{
		public int Width { get; set; } = ChartSizeConstraints.DefaultWidth;
		public int Height { get; set; } = ChartSizeConstraints.DefaultHeight;
	}

	public class ScreenOptionSettings
	{
		public string ScreenOption { get; set; }
	}
	public class AxisSettings
	{
		/// <summary>
		/// Defaults cover the whole double range, so a new axis starts with no effective limit.
		/// </summary>
		public double? Minimum { get; set; } = double.MinValue;
		public double? Maximum { get; set; } = double.MaxValue;
		public bool ShowTitle { get; set; } = false;
		public string? Title { get; set; }
		public bool ShowLabel { get; set; } = true;
		public bool ShowMinorTicks { get; set; } = true;
		public bool ShowMajorTicks { get; set; } = true;
	}
	public class XYAxesSettings
	{
		/// <summary>
		/// Flag to automatically adjust axes through data
		/// </summary>		
		public bool IsAutosuited { get; set; } = true;
		public bool IsXYSet { get; set; } = false;
		
		/// <summary>
		/// XY axes range properties
		/// </summary>
		public double XMin { get; set; } = double.MinValue;
		public double XMax { get; set; } = double.MaxValue;
		public double YMin { get; set; } = double.MinValue;
		public double YMax { get; set; } = double.MaxValue;
	}

	public class ChannelConfig
	{
		/// <summary>
		/// For orbit channels this holds "Orbit_X_..." or "Orbit_Y_...". That is the only place the
		/// orbit axis is persisted.
		/// </summary>
		public string ChannelId { get; set; }
		public string ChannelName { get; set; }
		public bool IsVisible { get; set; } = false;
		public bool IsChecked { get; set; } = false;
		public string? Color { get; set; }
		public int LineWidth { get; set; } = 2;
		public string? LineStyle { get; set; }
		public string? PointStyle { get; set; }
		public int PointSize { get; set; } = 2;
		public bool ShowPoints { get; set; } = false;
		public bool IsXAxis { get; set; } = false;
		public bool IsYAxis { get; set; } = false;
		public bool IsFilterSelected { get; set; } = false;
		public MeasureType MeasureType { get; set; } = MeasureType.Acceleration;
		public ValueType DisplayType { get; set; } = ValueType.SpectrumMagnitude;
		/// <summary>
		/// Orbit items read a null here as "Primary".
		/// </summary>
		public string? YAxis { get; set; }
		/// <summary>
		/// "Raw" is the default, and orbit loading also reads null as "Raw".
		/// </summary>
		public string? FunctionType { get; set; } = "Raw";
		public bool IsEnabled { get; set; } = true;
		public string? IntegrationType { get; set; }
	}

	public class StorageConfig
	{
		public string DataSourceName { get; set; } = "";
		public bool IsFolderBased { get; set; } = false;
		public string TdmsFolderPath { get; set; } = "";
		public List<string> TdmsFilePaths { get; set; } = new List<string>();
		public string SqliteFolderPath { get; set; } = "";
		public List<string> SqliteFilePaths { get; set; } = new List<string>();
		public string SelectedStoragePath { get; set; } = "";
	}

	public class FilterSettings
	{
		/// <summary>
		/// Is filter active flag
		/// </summary>
		public bool IsActive { get; set; } = false;
		/// <summary>
		/// Per-axis flags stored next to the main IsActive switch.
		/// </summary>
		public bool IsFilterXActive { get; set; } = false;
		public bool IsFilterYActive { get; set; } = false;
		/// <summary>
		/// Default sample rate of 1000 for a new filter setting.
		/// </summary>
		public int SampleRate { get; set; } = 1000;
		/// <summary>
		/// Filter type (Analog, IIR...)
		/// </summary>
		public string? FilterType { get; set; } = "Analog";

		/// <summary>
		/// Name of the filter
		/// </summary>
		public string? FilterName { get; set; } = "Lowpass";

		/// <summary>
		/// Both band edges start at 0.
		/// </summary>
		public double LowerFrequency { get; set; } = 0.0;

		public double UpperFrequency { get; set; } = 0.0;

		/// <summary>
		/// Cut-off of a low- or high-pass filter.
		/// </summary>
		public double Frequency { get; set; } = 0.0;

		public int Order { get; set; } = 4;

		/// <summary>
		/// True when the Butterworth processor can be built from these settings at this sample
		/// rate: a type it knows (matched as its FromSettings does), an order of at least 1, and
		/// for a band type 0 &lt; lower &lt; upper &lt; Nyquist. The low- and high-pass cut-off is
		/// resolved and checked against Nyquist by the caller.
		/// </summary>
		public bool Validate(double sampleRate)
		{
			if (Order < 1 || sampleRate <= 0) return false;
			switch (FilterType)
			{
				case "Lowpass":
				case "Highpass":
					return true;
				case "Bandpass":
				case "Bandstop":
					return LowerFrequency > 0 && LowerFrequency < UpperFrequency && UpperFrequency < sampleRate / 2.0;
				default:
					return false;
			}
		}
	}
}
