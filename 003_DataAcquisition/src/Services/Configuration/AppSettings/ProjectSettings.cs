using System;
using System.Collections.Generic;

namespace DataAcquisition.Services.Configuration.AppSettings
{
	/// <summary>
	/// One project: its panels of charts and its acquisition task.
	/// </summary>
	public class ProjectSettings
	{
		public string ProjectName { get; set; } = "";
		public DateTime LastModified { get; set; } = DateTime.Now;
		public List<PanelSettings> Panels { get; set; } = new();
		public TaskAndSampleRateConfig TaskAndSampleRate { get; set; } = new();
	}

	/// <summary>
	/// A workspace panel and the charts placed on it.
	/// </summary>
	public class PanelSettings
	{
		public string PanelName { get; set; } = "";
		public List<ChartInstanceSettings> Charts { get; set; } = new();
	}

	/// <summary>
	/// A chart on a panel: its kind (ChartType's name), place, size and settings.
	/// </summary>
	public class ChartInstanceSettings
	{
		public string ChartId { get; set; }
		public string ChartType { get; set; }
		public string Title { get; set; }
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public int? ZIndex { get; set; }
		public ChartSettings Settings { get; set; }
	}

	/// <summary>
	/// One row of a chart's channel grid; Color is "#AARRGGBB".
	/// </summary>
	public class ChannelConfiguration
	{
		public string ItemId { get; set; }
		public string ChannelName { get; set; }
		public string DisplayName { get; set; }
		public string Color { get; set; }
		public bool IsVisible { get; set; } = true;
		public double LineThickness { get; set; } = 1.0;
		public string FunctionType { get; set; }
		public bool IsFilterSelected { get; set; }
		public string YAxis { get; set; }
	}

	public class DataSourceConfig
	{
	}

	public class TaskConfiguration
	{
	}

	public class HistorySettings
	{
	}

	[Flags]
	public enum ChartLayoutType
	{
		None = 0,
		Independent = 1,
		Docking = 2,
		Both = Independent | Docking
	}
}
