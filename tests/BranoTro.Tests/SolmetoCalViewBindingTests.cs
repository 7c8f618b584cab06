using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// SolmetoCal's calibration and commissioning screens (SolmetoCal.UI Views) are bound to the view models that Prism's
    /// ViewModelLocator wires to them by name (X.Views.NameView -> X.ViewModels.NameViewModel). WPF does not run here,
    /// so the XAML is read from the source tree as XML and each binding is checked against the view model type. The view
    /// models name WPF types (BitmapImage) that Mono cannot load, so they are read in the reflection-only context, with
    /// WPF taken from the net48 reference assemblies package that the build uses.
    /// </summary>
    public class SolmetoCalViewBindingTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly XNamespace Design = "http://schemas.microsoft.com/expression/blend/2008";
        private static readonly Regex Binding = new Regex(@"^\{Binding\s+(?:Path=)?([A-Za-z_]\w*)");

        [Fact]
        public void CalibrationScreens_BindEveryButtonAndPathToTheirViewModel()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            var dir = new DirectoryInfo(bin);
            while (!Directory.Exists(Path.Combine(dir.FullName, "SolmetoCal.UI")))
                dir = dir.Parent;
            string views = Path.Combine(dir.FullName, "SolmetoCal.UI", "src", "Views");
            string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            string wpf = Path.Combine(Directory.GetDirectories(Path.Combine(packages, "microsoft.netframework.referenceassemblies.net48"))[0],
                "build", ".NETFramework", "v4.8");
            ResolveEventHandler resolve = (sender, args) =>
            {
                string file = new AssemblyName(args.Name).Name + ".dll";
                if (File.Exists(Path.Combine(bin, file))) return Assembly.ReflectionOnlyLoadFrom(Path.Combine(bin, file));
                if (File.Exists(Path.Combine(wpf, file))) return Assembly.ReflectionOnlyLoadFrom(Path.Combine(wpf, file));
                return Assembly.ReflectionOnlyLoad(args.Name);
            };
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolve;
            var assembly = Assembly.ReflectionOnlyLoadFrom(Path.Combine(bin, "SolmetoCal.UI.dll"));
            var faults = new List<string>();

            foreach (string file in new[] { "SensorsView", "Calibration/CoreCalibrationView", "Calibration/CoreMagnetOffsetTestView",
                "Calibration/BottomOpticalCalibrationView", "Calibration/IlluminationBrightnessView", "Calibration/EMCView",
                "Calibration/CoreMagnetCartridgeTestView", "Calibration/AutofocusScoresView", "Calibration/TestView", "Calibration/FidJigView" })
            {
                var root = XDocument.Load(Path.Combine(views, file + ".xaml")).Root;
                var viewModel = assembly.GetType(root.Attribute(X + "Class").Value.Replace(".Views.", ".ViewModels.") + "Model", true);
                foreach (var element in root.DescendantsAndSelf())
                {
                    string name = file + ": " + ((string)element.Attribute(X + "Name") ?? (string)element.Attribute("Name") ?? element.Name.LocalName);
                    // Design-time attributes (d:) are ignored at run time; bindings to another source are not the view model's.
                    foreach (var attribute in element.Attributes().Where(a => a.Name.Namespace != Design))
                    {
                        var match = Binding.Match(attribute.Value);
                        if (!match.Success || Regex.IsMatch(attribute.Value, @"\b(Source|ElementName|RelativeSource)\s*="))
                            continue;
                        var property = viewModel.GetProperties().FirstOrDefault(p => p.Name == match.Groups[1].Value);
                        if (property == null)
                        {
                            faults.Add($"{name}.{attribute.Name.LocalName} -> {match.Groups[1].Value} is no public property of {viewModel.Name}");
                            continue;
                        }
                        // A DelegateCommand<T> gets its T from CommandParameter: a XAML literal is a string.
                        var argument = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : typeof(object);
                        string parameter = (string)element.Attribute("CommandParameter");
                        if (attribute.Name.LocalName == "Command" && argument.FullName != "System.Object"
                            && !(parameter != null && (argument.FullName == "System.String" || parameter.StartsWith("{"))))
                            faults.Add($"{name} needs a {argument.Name} CommandParameter for {property.Name}");
                    }
                    if ((element.Name.LocalName == "Button" || element.Name.LocalName == "ToggleButton")
                        && !Binding.IsMatch((string)element.Attribute("Command") ?? ""))
                        faults.Add($"{name} has no Command binding");
                }
            }

            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolve;
            Assert.True(faults.Count == 0, string.Join("\n", faults));
        }
    }
}
