/*
 * Holds one widget's id, text, group, value, float bounds and kind.
 */
using System.Drawing;

namespace RecompfulJoe {
    internal class Widget { public string Id, Text, Group, Value; public RectangleF R; public Kind Kind; }
}
