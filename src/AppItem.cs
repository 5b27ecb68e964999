/*
 * A plain data holder for one application entry: a name, a file path and an On flag that starts as
 * true.
 */

namespace NorviZa
{
    public class AppItem
    {
        public string Name = "";
        public string Path = "";
        public bool On = true;
    }
}
