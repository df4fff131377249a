namespace DesktopGadget.Product.Windows;

/// <summary>Drive health that the SMART state reading reports, as an int.</summary>
internal enum DevicePowerState
{
    Healthy,
    Warning,
    Critical,
}
