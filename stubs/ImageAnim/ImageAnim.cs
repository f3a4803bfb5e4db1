// Stand-in for ReissSoftware.ImageAnim (assembly ImageAnim), the animated GIF control that DefaultUI puts into
// conversations for <img> elements (DefaultUISet.IMAGEANIMREF).  Written from DefaultUI's use of it: an Image whose
// Source stays the picture's first frame (so XamlWriter saves it as its URI), drawn frame by frame while loaded.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ReissSoftware
{
    public class ImageAnim : Image
    {
        private readonly List<ImageSource> frames = new List<ImageSource>();
        private readonly List<TimeSpan> delays = new List<TimeSpan>();
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private int current;

        public ImageAnim()
        {
            timer.Tick += delegate
            {
                current = (current + 1) % frames.Count;
                timer.Interval = delays[current];
                InvalidateVisual();
            };
            Loaded += delegate { Start(); };
            Unloaded += delegate { timer.Stop(); };
        }

        private void Start()
        {
            BitmapImage source = Source as BitmapImage;
            if (frames.Count == 0 && source != null && source.UriSource != null)
            {
                LoadFrames(source.UriSource);
            }
            if (frames.Count > 1)
            {
                current = 0;
                timer.Interval = delays[0];
                timer.Start();
            }
        }

        // Composes the frames of a GIF onto its full canvas, as each one is shown
        private void LoadFrames(Uri uri)
        {
            BitmapDecoder decoder;
            try
            {
                decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch (Exception)
            {
                return;
            }
            if (!(decoder is GifBitmapDecoder) || decoder.Frames.Count < 2)
            {
                return;
            }

            int width = decoder.Frames[0].PixelWidth, height = decoder.Frames[0].PixelHeight;
            BitmapMetadata screen = decoder.Metadata as BitmapMetadata;
            if (screen != null && screen.ContainsQuery("/logscrdesc/Width"))
            {
                width = Convert.ToInt32(screen.GetQuery("/logscrdesc/Width"));
                height = Convert.ToInt32(screen.GetQuery("/logscrdesc/Height"));
            }

            ImageSource previous = null;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                BitmapMetadata meta = frame.Metadata as BitmapMetadata;
                double left = Query(meta, "/imgdesc/Left", 0), top = Query(meta, "/imgdesc/Top", 0);
                int delay = Query(meta, "/grctlext/Delay", 10);

                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    if (previous != null)
                    {
                        dc.DrawImage(previous, new Rect(0, 0, width, height));
                    }
                    dc.DrawImage(frame, new Rect(left, top, frame.PixelWidth, frame.PixelHeight));
                }
                RenderTargetBitmap composed = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                composed.Render(visual);
                composed.Freeze();

                frames.Add(composed);
                delays.Add(TimeSpan.FromMilliseconds(Math.Max(delay, 2) * 10));
                // Disposal 2 restores the background before the next frame
                previous = Query(meta, "/grctlext/Disposal", 0) == 2 ? null : composed;
            }
        }

        private static int Query(BitmapMetadata meta, string query, int fallback)
        {
            return meta != null && meta.ContainsQuery(query) ? Convert.ToInt32(meta.GetQuery(query)) : fallback;
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (frames.Count > 1)
            {
                dc.DrawImage(frames[current], new Rect(RenderSize));
            }
            else
            {
                base.OnRender(dc);
            }
        }
    }
}
