// Stands in for ICSharpCode.AvalonEdit, which no registry here serves. MainWindow.10.xaml.cs imports
// this namespace and uses nothing from it; a namespace exists only with a type in it.
namespace ICSharpCode.AvalonEdit.Search;

internal static class SearchNamespace;
