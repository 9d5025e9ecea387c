using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelbeVel
{
    /// <summary>
    /// Shows one page: its rendered bitmap, fitted to the view and scaled by the page's zoom, or a
    /// message instead while the page is loading or when it cannot be shown. PageData is the data
    /// of what is shown.
    /// </summary>
    public class PageView : Grid
    {
        private readonly Image _image;
        private readonly TextBlock _message;

        /// <summary>
        /// The engine is the one whose pages the view shows (the adapters pass it); the view
        /// itself only needs the page data it is given.
        /// </summary>
        public PageView(DisplayEngine engine)
        {
            ClipToBounds = true;

            _image = new Image
            {
                Stretch = Stretch.Uniform,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            _message = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 16,
                Margin = new Thickness(10),
                Visibility = Visibility.Collapsed
            };

            Children.Add(_image);
            Children.Add(_message);

            PageData = new PageViewData();
        }

        public PageViewData PageData { get; private set; }

        /// <summary>
        /// True once the view has shown a rendered page (SetPageData). Hides
        /// FrameworkElement.IsInitialized, which tells whether WPF has initialized the element.
        /// </summary>
        public new bool IsInitialized { get; private set; }

        /// <summary>
        /// Shows the rendered page of data.
        /// </summary>
        public void SetPageData(PageViewData data)
        {
            PageData = data;

            _image.Source = data.Bitmap;
            _image.RenderTransform = data.Zoom > 0 && data.Zoom != 1.0 ? new ScaleTransform(data.Zoom, data.Zoom) : null;
            _image.Visibility = Visibility.Visible;
            _message.Visibility = Visibility.Collapsed;

            IsInitialized = true;
        }

        /// <summary>
        /// Shows that the page at position (relativePage within its song) is being rendered.
        /// </summary>
        public void ShowLoadingPage(int relativePage, int position, double zoom)
        {
            PageViewData data = new PageViewData();
            data.RelativePage = relativePage;
            data.AbsolutePage = position;
            data.Zoom = zoom;
            data.State = PageViewData.DataState.Rendering;

            ShowMessage(data, "Loading page " + (relativePage + 1) + "...", double.PositiveInfinity);
        }

        /// <summary>
        /// Shows message instead of a page of song (which may be null), wrapped to width.
        /// </summary>
        public void ShowErrorPage(string message, Song song, double width, double height)
        {
            PageViewData data = new PageViewData();
            data.Song = song;
            data.Error = true;

            ShowMessage(data, message, width > 0 ? width : double.PositiveInfinity);
        }

        private void ShowMessage(PageViewData data, string message, double maxWidth)
        {
            PageData = data;

            _image.Source = null;
            _image.Visibility = Visibility.Collapsed;
            _message.Text = message;
            _message.MaxWidth = maxWidth;
            _message.Visibility = Visibility.Visible;
        }
    }
}
