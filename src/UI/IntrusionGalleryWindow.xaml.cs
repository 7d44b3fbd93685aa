/*
 * Shows stored intrusion snapshots as a thumbnail gallery with a larger preview. RefreshGallery
 * rebuilds the whole list from the SnapshotStore each time: on load, when the store raises
 * IntrusionCaptured, and after a delete, clear-all or refresh click. Entries whose file is gone or
 * fails to decode are left out. Images are read fully into frozen bitmaps, so the files stay free
 * for the store to delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using App.Calibration;
using App2;

namespace ShoulderSurfingApp.UI
{
    public partial class IntrusionGalleryWindow : Window
    {
        private readonly SnapshotStore _snapshotStore;
        private readonly List<GalleryItem> _galleryItems = new();

        public IntrusionGalleryWindow(SnapshotStore snapshotStore)
        {
            TitleBarTheme.ApplyDarkTitleBar(this);
            InitializeComponent();
            _snapshotStore = snapshotStore;
            
            this.Loaded += (_, _) => RefreshGallery();
            _snapshotStore.IntrusionCaptured += OnIntrusionCaptured;
            // Unsubscribing on close stops the store from keeping the closed window alive and
            // refreshing its controls.
            this.Closed += (_, _) => _snapshotStore.IntrusionCaptured -= OnIntrusionCaptured;
        }

        private void OnIntrusionCaptured(SnapshotRecord _)
        {
            // Invoke runs the rebuild on the window's dispatcher thread, whatever thread raises
            // the event, because it touches UI controls.
            Dispatcher.Invoke(RefreshGallery);
        }

        public void RefreshGallery()
        {
            try
            {
                // The list is rebuilt from scratch, so removed snapshots disappear and nothing is
                // duplicated.
                _galleryItems.Clear();

                var captures = _snapshotStore.GetSnapshots();
                
                foreach (var capture in captures)
                {
                    if (!File.Exists(capture.FilePath)) continue;
                    var thumb = LoadBitmapSource(capture.FilePath, 320);
                    if (thumb == null) continue;

                    _galleryItems.Add(new GalleryItem
                    {
                        Id = capture.Id,
                        FilePath = capture.FilePath,
                        Thumbnail = thumb,
                        FormattedDate = capture.Timestamp.ToString(StringTable.GetString13()),
                        FormattedStats = capture.DwellSeconds.ToString(StringTable.GetString14()) + StringTable.GetString15() +
                                         capture.EstimatedDistanceMeters.ToString(StringTable.GetString16()) + StringTable.GetString17(),
                        Timestamp = capture.Timestamp,
                        DwellSeconds = capture.DwellSeconds,
                        EstimatedDistanceMeters = capture.EstimatedDistanceMeters
                    });
                }

                // The same List instance is reused and does not report changes, so the source is
                // cleared first to make the control rebuild its items.
                GalleryItems.ItemsSource = null;
                GalleryItems.ItemsSource = _galleryItems;
                
                var count = _galleryItems.Count;
                // One capture uses a fixed singular text; any other count, zero included, is the
                // number followed by a suffix, so 3 gives "3" plus that suffix.
                CountText.Text = count == 1 ? 
                    StringTable.GetString19() : 
                    $"{count}{StringTable.GetString18()}";
                    
                if (count == 0)
                {
                    EmptyPanel.Visibility = Visibility.Visible;
                    GalleryScroller.Visibility = Visibility.Collapsed;
                }
                else
                {
                    EmptyPanel.Visibility = Visibility.Collapsed;
                    GalleryScroller.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, since this runs from event handlers and
                // the Loaded callback.
                Logger.LogException(StringTable.GetString20(), ex);
            }
        }

        /// <summary>
        /// Decodes an image at the given width, with height scaled to keep the aspect ratio, and
        /// returns null on any failure instead of throwing.
        /// </summary>
        private static BitmapSource? LoadBitmapSource(string filePath, int decodePixelWidth)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so no stream stays open and the file
                // can be deleted later.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = decodePixelWidth;
                image.UriSource = new Uri(filePath, UriKind.Absolute);
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        private void GalleryImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                if (element.DataContext is GalleryItem capture)
                {
                    try
                    {
                        // The preview decodes the file again at 1024 pixels wide rather than
                        // enlarging the 320-pixel thumbnail; a failed decode leaves the preview
                        // without an image.
                        var zoomImage = LoadBitmapSource(capture.FilePath, 1024);
                        PreviewImage.Source = zoomImage;
                        PreviewDateText.Text = capture.FormattedDate;
                        PreviewStatsText.Text = capture.FormattedStats;
                        PreviewOverlay.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(StringTable.GetString21(), ex);
                    }
                }
            }
        }

        private void ClosePreviewButton_Click(object sender, RoutedEventArgs e)
        {
            PreviewOverlay.Visibility = Visibility.Collapsed;
            // Dropping the source releases the large preview bitmap.
            PreviewImage.Source = null;
        }

        private void DeleteCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // The button's Tag must hold the capture id as a string; any other Tag does
                // nothing.
                var captureId = element.Tag as string;
                if (captureId != null)
                {
                    _snapshotStore.DeleteSnapshot(captureId);
                    RefreshGallery();
                }
            }
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the user answers Yes; the gallery is then rebuilt from
            // whatever files remain.
            var result = MessageBox.Show(this, StringTable.GetString22(), StringTable.GetString23(),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
                
            if (result == MessageBoxResult.Yes)
            {
                _snapshotStore.DeleteAllSnapshotFiles();
                RefreshGallery();
            }
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            _snapshotStore.OpenSnapshotFolder();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshGallery();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
