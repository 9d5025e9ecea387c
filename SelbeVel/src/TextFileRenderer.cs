/*
 * Renders one page of a text or ChordPro song into a bitmap. The parsed document is looked up in
 * the display engine's cache by song file. If missing, it is built, and it is cached only when the
 * build succeeds; a failed build draws an error message instead of the page. Drawing runs
 * synchronously on the application window's dispatcher. There a canvas the size of the raw
 * document is filled and rasterized, then rotated by the page's rotation, inverted in night mode
 * and scaled by the source scale.
 */
namespace SelbeVel
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public class TextFileRenderer : BitmapRenderer
    {

        public BitmapSource Render(DisplayEngine manager, PageViewData data, SongFile file)
        {
            WriteableBitmap bp;
            int bpWidth = (int)data.RawDocSize.X;
            int bpHeight = (int)data.RawDocSize.Y;

            try
            {
                // A full-size allocation is tried first; when memory runs out, the engine is told
                // and nothing is rendered. The bitmap is replaced inside the dispatcher call.
                bp = WriteableBitmapExt.New(bpWidth, bpHeight);
            }
            catch (OutOfMemoryException)
            {
                manager.OnOutOfMemory();
                return null;
            }

            TextDocument doc = null;
            manager.DataCache.DocumentMap.TryGetValue(file, out doc);
            bool render = true;

            if (doc == null)
            {
                if (!manager.DataCache.IsValidFile(file))
                {
                    return null;
                }
                doc = file.IsChordPro ? new ChordProDocument() : new TextDocument();
                try
                {
                    if (!doc.BuildDocument(file, (int)data.RawDocSize.X, (int)data.RawDocSize.Y))
                    {
                        // A failed build is marked in ErrorMap only when the file no longer
                        // exists. Nothing is cached, so a later render tries again if IsValidFile
                        // still accepts the file.
                        if (!file.Exists)
                        {
                            manager.DataCache.ErrorMap[file] = true;
                        }
                        render = false;
                    }
                    else
                    {
                        manager.DataCache.DocumentMap[file] = doc;
                    }
                }
                catch (Exception)
                {
                    if (!file.Exists)
                    {
                        manager.DataCache.ErrorMap[file] = true;
                    }
                    render = false;
                }
            }

            PageInfo info = data.Song.GetPageInfo(data.RelativePage);
            BitmapSource finalBp = null;
            // WPF elements must be created on their dispatcher's thread, and Invoke waits, so
            // finalBp is set by the time it returns.
            WindowManager.ApplicationWindow.Dispatcher.Invoke(() =>
            {
                Canvas canvas = new Canvas
                {
                    Width = bpWidth,
                    Height = bpHeight,
                };
                if (render)
                {
                    canvas.Background = Brushes.White;
                    doc.Render(canvas, file.GetPage(info.RelativePage));
                }
                else
                {
                    string msg = string.Format(Properties.Resources.TextDocumentFailed, file.Path);
                    TextBlock failTb = new TextBlock
                    {
                        TextAlignment = TextAlignment.Center,
                        Text = msg,
                        Foreground = Brushes.White,
                        FontSize = 20,
                        Background = new SolidColorBrush(Color.FromArgb(255, 50, 50, 50)),
                        TextWrapping = TextWrapping.Wrap
                    };
                    failTb.Background.Freeze();
                    canvas.Children.Add(failTb);
                }
                bp = WriteableBitmapExt.SaveAsWriteableBitmap(canvas, bpWidth, bpHeight);
                if (info.Rotation != 0)
                {
                    bp = WriteableBitmapExt.Rotate(bp, info.Rotation);
                }
                if (DisplayConfig.NightMode)
                {
                    WriteableBitmapExt.Invert(bp);
                }
                TransformedBitmap tb = new TransformedBitmap(bp, new ScaleTransform(data.SourceScaleX, data.SourceScaleY));
                finalBp = new WriteableBitmap(tb);
            });
            return finalBp;
        }
    }
}
