/*
 * Static helpers shared by the windows: picking and reading ComboBox items by their text,
 * formatting dates and elapsed times as zero-padded strings, and parsing doubles with a given
 * number format. They also build WPF images and icons from bytes, streams and application
 * resources, search the visual tree by name, and run a blocking HTTP GET. No fields are kept, so
 * the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalroLix
{
    public static class Common
    {
        /// <summary>
        /// Selects the first ComboBoxItem whose Content text equals newValue ignoring case. Entries
        /// that are not ComboBoxItem are skipped. If nothing matches, or combo is null or newValue
        /// is null or empty, the current selection stays as it is.
        /// </summary>
        public static void SetComboValue(ComboBox combo, string newValue)
        {
            if (combo == null || string.IsNullOrEmpty(newValue)) { return; }

            for (int i = 0; i < combo.Items.Count; i++)
            {
                ComboBoxItem item = combo.Items[i] as ComboBoxItem;
                if(item != null)
                {
                    if(string.Equals(item.Content?.ToString(), newValue, StringComparison.OrdinalIgnoreCase)) //case-insensitive
                    {
                        combo.SelectedIndex = i;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the selected item's Content as text, or an empty string if any step fails: null
        /// combo, no selection, a selected item that is not a ComboBoxItem, or null Content.
        /// </summary>
        public static string GetComboValue(ComboBox combo)
        {
            string result = "";
            try
            {
                result = ((ComboBoxItem)(combo.SelectedItem)).Content.ToString();
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Day and month are padded to two digits and the year is written as is. With reverse the
        /// year comes first, giving year-month-day; otherwise the order is day-month-year.
        /// </summary>
        public static string MakeDateString(DateTime dt, string div, bool reverse)
        {
            string day = (dt.Day).ToString().PadLeft(2, '0');
            string month = (dt.Month).ToString().PadLeft(2, '0');
            string year = (dt.Year).ToString();

            if (reverse)
            {
                return year + div + month + div + day;
            }
            else
            {
                return day + div + month + div + year;
            }
        }

        public static string MakeTimeString(DateTime dt, string div)
        {
            string hour = (dt.Hour).ToString();
            string min = (dt.Minute).ToString();
            string sec = (dt.Second).ToString();

            hour = hour.Length < 2 ? "0" + hour : hour;
            min = min.Length < 2 ? "0" + min : min;
            sec = sec.Length < 2 ? "0" + sec : sec;

            return hour + div + min + div + sec;
        }

        /// <summary>
        /// Splits a count of seconds, for example 3725: h = 1, m = 125 / 60 = 2, s = 3725 - 3600 -
        /// 120 = 5, giving "01:02:05". Hours are not capped, so 360000 prints as "100:00:00".
        /// </summary>
        public static string makeTime(ulong value)
        {
            uint h = (uint)(value / 3600);
            uint m = (uint)((value % 3600) / 60);
            uint s = (uint)(value - h * 3600 - m * 60);

            string h_str = (h >= 10) ? h.ToString() : "0" + h.ToString();
            string m_str = (m >= 10) ? m.ToString() : "0" + m.ToString();
            string s_str = (s >= 10) ? s.ToString() : "0" + s.ToString();

            return $"{h_str}:{m_str}:{s_str}";
        }

        /// <summary>
        /// Takes milliseconds but prints only minutes, seconds and milliseconds, since hours are
        /// used only to take whole hours out of the remainder. For 125042: m = 2, s = 5042 / 1000 =
        /// 5, ms = 42, giving "02:05.042".
        /// </summary>
        public static string makeTimeMs(ulong value)
        {
            uint h = (uint)(value / (3600 * 1000));
            uint m = (uint)((value % (3600 * 1000)) / (60 * 1000));
            uint s = (uint)(value - h * 3600 * 1000 - m * 60 * 1000) / 1000;
            uint ms = (uint)(value % 1000);

            string m_str = (m >= 10) ? m.ToString() : "0" + m.ToString();
            string s_str = (s >= 10) ? s.ToString() : "0" + s.ToString();
            string ms_str = ms.ToString().PadLeft(3, '0');

            return $"{m_str}:{s_str}.{ms_str}";
        }

        /// <summary>
        /// Takes seconds and keeps only the part below one hour: 3725 gives m = 125 / 60 = 2 and s
        /// = 5, so "02:05".
        /// </summary>
        public static string makeTimeMinSec(int value)
        {
            uint m = (uint)((value % 3600) / 60);
            uint s = (uint)(value % 60);

            string m_str = (m >= 10) ? m.ToString() : "0" + m.ToString();
            string s_str = (s >= 10) ? s.ToString() : "0" + s.ToString();

            return $"{m_str}:{s_str}";
        }

        public static double ToDouble(string value, NumberFormatInfo nfi)
        {
            return Convert.ToDouble(value, nfi);
        }

        /// <summary>
        /// Centres rt on element once the element is first laid out, for an element whose size is
        /// still 0. The handler removes itself, so repeated calls leave no handlers behind.
        /// </summary>
        public static void CenterWhenLoaded(FrameworkElement element, RotateTransform rt)
        {
            // An element that is already loaded gets no handler, and its transform is left as it
            // is.
            if (element.IsLoaded) return;
            // Declared before the lambda is assigned so the lambda can refer to itself when it
            // unsubscribes.
            RoutedEventHandler onLoaded = null;
            onLoaded = (s, e) =>
            {
                rt.CenterX = element.ActualWidth / 2;
                rt.CenterY = element.ActualHeight / 2;
                element.Loaded -= onLoaded;
            };
            element.Loaded += onLoaded;
        }

        /// <summary>
        /// The descendants in the visual tree of type T with the given name.
        /// </summary>
        public static IEnumerable<T> FindChildrenByName<T>(this DependencyObject parent, string name) where T : FrameworkElement
        {
            return BoardSettingsTabs.RC.FindVisualChildren<T>(parent).Where(x => x.Name == name);
        }

        public static BitmapImage MakeBitmapImageFromArray(byte[] imageData, int offset, int len)
        {
            BitmapImage result = null;
            using (MemoryStream ms = new MemoryStream(imageData, offset, len))
            {
                ms.Position = 0;
                result = new BitmapImage();
                result.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the stream be disposed
                // when the using block ends.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = ms;
                result.EndInit();
            }
            return result;

        }

        public static BitmapImage MakeBitmapImageFromMemoryStream(MemoryStream memory)
        {
            // Rewinds so decoding starts at the beginning of the data. Without the OnLoad cache
            // option the image may still read the stream later, so the caller keeps the stream
            // open while the image is in use.
            memory.Position = 0;
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memory;
            bitmapImage.EndInit();
            return bitmapImage;
        }

        /// <summary>
        /// Blocking download; the body is trimmed. On any failure the exception's message is
        /// returned in its place, so callers get text either way.
        /// </summary>
        public static string HTTPGet(string url)
        {
            string result = "";

            using (var client = new WebClient())
            {
                try
                {
                    result = client.DownloadString(url).Trim();
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }

            return result;
        }

        public static System.Drawing.Icon LoadIconFromResource(string uri)
        {
            var resource = System.Windows.Application.GetResourceStream(new Uri(uri, UriKind.Relative));
            if (resource == null)
            {
                throw new Exception("Icon resource not found");
            }

            using (Stream stream = resource.Stream)
            {
                return new System.Drawing.Icon(stream);
            }
        }

    }

}
