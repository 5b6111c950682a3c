namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>The user's name, unit and description for one physical channel.</summary>
    public class ChannelAliasEntry
    {
        public string PhysicalChannel { get; set; }
        public string Alias { get; set; }
        public string Unit { get; set; }
        public string Description { get; set; }
    }
}
