/*
 * Lists three choices (return, keep working, or stop and exit), with warning WPF0081 suppressed
 * around them.
 */
#pragma warning disable WPF0081
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Input;
namespace RealtorAuto.Desktop;
enum CloseWorkChoice { Return, KeepWorking, StopAndExit }
#pragma warning restore WPF0081
