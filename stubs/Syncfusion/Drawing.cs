// Stand-in for Syncfusion.Drawing : the size type of the converter's viewport.
namespace Syncfusion.Drawing
{
    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
