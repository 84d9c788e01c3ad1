using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WPFControls
{
    /// <summary>
    /// An image that plays the frames of an animated GIF in a loop while it is visible.
    /// </summary>
    public class GifImage : Image
    {
        public static readonly DependencyProperty GifSourceProperty =
            DependencyProperty.Register(nameof(GifSource), typeof(Uri), typeof(GifImage), new PropertyMetadata(null, OnGifSourceChanged));

        private static readonly DependencyProperty FrameIndexProperty =
            DependencyProperty.Register("FrameIndex", typeof(int), typeof(GifImage), new PropertyMetadata(0, OnFrameIndexChanged));

        private GifBitmapDecoder _decoder;
        private Int32Animation _animation;

        public GifImage()
        {
            IsVisibleChanged += (s, e) => UpdateAnimation();
        }

        /// <summary>
        /// The GIF to show (a pack URI or a file).
        /// </summary>
        public Uri GifSource
        {
            get { return (Uri)GetValue(GifSourceProperty); }
            set { SetValue(GifSourceProperty, value); }
        }

        private static void OnGifSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (GifImage)d;
            image.BeginAnimation(FrameIndexProperty, null);
            image._decoder = null;
            image._animation = null;
            var uri = e.NewValue as Uri;
            if (uri != null)
            {
                image._decoder = new GifBitmapDecoder(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                var frames = image._decoder.Frames.Count;
                image._animation = new Int32Animation(0, frames - 1, new Duration(TimeSpan.FromMilliseconds(100 * frames)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                image.Source = image._decoder.Frames[0];
            }
            image.UpdateAnimation();
        }

        private static void OnFrameIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (GifImage)d;
            if (image._decoder != null)
            {
                image.Source = image._decoder.Frames[(int)e.NewValue];
            }
        }

        private void UpdateAnimation()
        {
            BeginAnimation(FrameIndexProperty, IsVisible ? _animation : null);
        }
    }
}
