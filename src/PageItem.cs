using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Imiji
{
    /// <summary>
    /// Shared view model for a page card. SetBox sizes each card to its own paper
    /// shape, so portrait pages stay portrait and only landscape pages become wide cards.
    /// </summary>
    public sealed class PageItem : INotifyPropertyChanged
    {
        private BitmapSource _thumb;
        private string _label;
        private double _w, _h;

        public PageItem(int source, double aspect)
        {
            Source = source;
            // Aspect is height divided by width; values outside 0.05–20 fall back to 1.414, the A4
            // portrait ratio.
            Aspect = aspect > 0.05 && aspect < 20 ? aspect : 1.414;
            Label = (source + 1).ToString();
            ThumbRot = -1;
        }

        public int Source { get; private set; }
        public double Aspect { get; private set; }
        /// <summary>Takes a page's real paper shape; out-of-range values are ignored.</summary>
        public void SetAspect(double aspect)
        {
            if (aspect > 0.05 && aspect < 20) Aspect = aspect;
        }
        public int ThumbRot { get; set; }

        public BitmapSource Thumb { get { return _thumb; } set { _thumb = value; Changed(); } }
        public string Label { get { return _label; } set { _label = value; Changed(); } }
        public double DisplayWidth { get { return _w; } private set { _w = value; Changed(); } }
        public double DisplayHeight { get { return _h; } private set { _h = value; Changed(); } }
        /// <summary>Sizes the card for the box the view gives it.</summary>
        public void SetBox(double box, bool rotated)
        {
            // A rotated card swaps its shape, so the inverse aspect is used.
            double a = rotated ? 1.0 / Aspect : Aspect;
            // The long side is capped at box × 1.414. Example: box 100, aspect 1.414 gives width
            // 100, height 141; aspect 0.707 (landscape) gives width 141, height 100.
            double longSide = Math.Min(box * 1.414, box * 1.414 / a);
            DisplayWidth = Math.Round(longSide);
            DisplayHeight = Math.Round(longSide * a);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
