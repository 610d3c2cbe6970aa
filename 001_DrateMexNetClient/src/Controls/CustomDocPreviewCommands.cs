/*
 * Holds one shared routed UI command, named savetortf, for views to bind command handlers to.
 */
namespace DrateMex.Net.Client.Controls
{
    public static class CustomDocPreviewCommands
    {
        public static System.Windows.Input.RoutedUICommand SaveToFileCommand { get; } = new System.Windows.Input.RoutedUICommand("Сохранить отчет в файл", "savetortf", typeof(CustomDocPreviewCommands));
    }
}
