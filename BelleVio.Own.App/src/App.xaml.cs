using System.Windows;
using BelleVio.Own.Network;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;
using WpfApp = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfMediaColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfThickness = System.Windows.Thickness;
using WpfBinding = System.Windows.Data.Binding;

namespace BelleVio.Own.App;

public sealed partial class App : WpfApp
{
}
