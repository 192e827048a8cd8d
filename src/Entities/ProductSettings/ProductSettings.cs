namespace DeviceManager.WPF.Entities.ProductSettings
{
    /// <summary>
    /// The settings of the map that is open: the firmware program number it was made for.
    /// </summary>
    public class ProductSettings
    {
        public int ProgramNo { get; set; }
    }
}
