using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Needle.Ui;

/// <summary>The Interface's start, which the XAML compiler would otherwise generate from App.xaml.</summary>
public static class Program
{
   [DllImport("Microsoft.ui.xaml.dll")]
   static extern void XamlCheckProcessRequirements();

   [STAThread]
   static void Main()
   {
      // The Windows App Runtime's own start from NeedleUi's folder, run here rather than as the assembly's module initializer.
      Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
      XamlCheckProcessRequirements();
      WinRT.ComWrappersSupport.InitializeComWrappers();
      Application.Start(_ =>
      {
         SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
         new App();
      });
   }
}

/// <summary>What the XAML compiler would generate for App.xaml: its (empty) content and the metadata provider of the WinUI controls.</summary>
public partial class App : IXamlMetadataProvider
{
   readonly XamlControlsXamlMetaDataProvider xaml = new();

   public IXamlType GetXamlType(Type type) => xaml.GetXamlType(type);
   public IXamlType GetXamlType(string fullName) => xaml.GetXamlType(fullName);
   public XmlnsDefinition[] GetXmlnsDefinitions() => xaml.GetXmlnsDefinitions();

   // App.xaml holds no resources, so there is nothing to load.
   void InitializeComponent() { }
}
