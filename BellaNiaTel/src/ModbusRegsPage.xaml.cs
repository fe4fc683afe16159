/*
 * Code-behind for the Modbus registers page; it only loads its XAML.
 */
namespace BellaNiaTel;

public partial class ModbusRegsPage : ContentPage
{
    public ModbusRegsPage()
    {
        InitializeComponent();
    }
}
