using System.Windows;
using System.Windows.Media;

namespace ScreenShotPro.Helpers;

/// <summary>
/// Búsqueda en el árbol visual, usada sin calificar por las ventanas (using static global en el proyecto).
/// </summary>
public static class VisualTreeSearch
{
    public static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match) return match;
            // Un popup (la lista de un ComboBox) no tiene padre visual en su raíz: se sigue por el lógico.
            var parent = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : null;
            current = parent ?? LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
