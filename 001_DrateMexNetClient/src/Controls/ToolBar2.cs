using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Controls
{
    //основная причина существования этого класса - избегать изменения высоты
    //тулбара при динамическом добавлении/удалении кнопок
    //для этого контейнеры для кнопок создаются заранее
    public class ToolBar2 : ToolBar
    {
        /// <summary>
        /// Left empty, so no base ToolBar preparation is ever applied to item containers.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
        }
    }
}
