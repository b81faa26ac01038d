namespace RealtorAuto.Desktop
{
    public partial class App : System.Windows.Application
    {
    }
}
