/*
 * Pairs an indexed color number with a name; both values are set only in the constructor.
 */
namespace Quanotra.ExcelGen
{
    internal class ExcelTabDefinition
    {
        public ExcelTabDefinition(int indexedColor, string name)
        {
            this.IndexedColor = indexedColor;
            this.Name = name;
        }

        public int IndexedColor { get; private set; }
        public string Name { get; private set; }
    }
}
