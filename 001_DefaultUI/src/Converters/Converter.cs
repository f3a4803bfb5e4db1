/*
 * WPF value converters that turn contact data bound in the UI into images, display strings and
 * Visibility values. Each single-value converter derives from ConverterBase and overrides only
 * Convert. Each one checks the runtime type of the bound value and falls back to null, an empty
 * string or a non-visible state when the value isn't the expected kind. GroupNameMultiConverter
 * implements IMultiValueConverter directly and works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;
using DefaultUI;

namespace renvevio.shaim.DefaultUI.Converters
{
    /// <summary>
    /// Accepts either a path string or a Stream and produces a BitmapFrame. The frame is frozen so
    /// the image is immutable and can be used from threads other than the one that created it.
    /// </summary>
    class AvatarToBitmapConverter : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            BitmapFrame bitmap = null;
            
            if (value != null)
            {
                string avatarpath = value as string;
                // An empty string falls through to the Stream branch, where the cast yields null,
                // so the result is null.
                if (avatarpath != null && !String.IsNullOrEmpty(avatarpath))
                {
                    // The single-argument Uri constructor needs an absolute URI or a full file
                    // path here.
                    Uri avatar = new Uri(avatarpath);
                    bitmap = BitmapFrame.Create(avatar);
                    bitmap.Freeze();
                }
                else
                {
                    Stream avatarstream = value as Stream;
                    if (avatarstream != null)
                    {
                        bitmap = BitmapFrame.Create(avatarstream);
                        bitmap.Freeze();
                    }
                }
            }

            return bitmap;
        }
    }

    class DisplayNameConverter : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ShaimContact)
            {
                ShaimContact contact = value as ShaimContact;
                // Example: a contact named "buddy" whose protocol plugin has DisplayName "Proto"
                // yields "buddy (Proto)". Any other value type gives null.
                return String.Format("{0} ({1})", contact.Name, (contact.Protocol.PluginInfo as ShaimProtocolPluginInfo).DisplayName);
            }

            return null;
        }
    }

    class GroupNameMultiConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string returntext = "";

            // Two bound values give text like "Group (5)" and three give "Group (3/5)". Any other
            // count yields an empty string. The invariant culture keeps number formatting
            // independent of the user's locale.
            if (values.Length == 2)
            {
                returntext = String.Format(CultureInfo.InvariantCulture, "{0} ({1})",
                    values[0], values[1]);
            }
            else if (values.Length == 3)
            {
                returntext = String.Format(CultureInfo.InvariantCulture, "{0} ({1}/{2})",
                   values[0], values[1], values[2]);
            }

            return returntext;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }

        #endregion
    }

    class IconConverter : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            BitmapImage bitmap = null;

            if (value is ShaimContactInfo)
            {
                ShaimContactInfo info = value as ShaimContactInfo;
                if (!String.IsNullOrEmpty(info.IconPath))
                {
                    try
                    {
                        // The Uri is built before the BitmapImage, so a malformed IconPath throws
                        // before bitmap is assigned. The method then logs the path and returns
                        // null.
                        Uri uri = new Uri(info.IconPath);
                        bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // PreservePixelFormat keeps the file's own pixel format instead of letting
                        // WPF choose one.
                        bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        bitmap.UriSource = uri;
                        bitmap.EndInit();
                    }
                    catch (UriFormatException)
                    {
                        DefaultUISet.Core.LogMessage(DefaultUISet.Ref, ShaimLogLevel.Error, "Encountered an invalid URI in IconConverter: {0}", info.IconPath);
                    }
                }
            }
            return bitmap;
        }
    }

    class InfoTextVisibilityConverter : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ShaimContactInfo)
            {
                ShaimContactInfo info = value as ShaimContactInfo;
                if (!String.IsNullOrEmpty(info.Profile) || !String.IsNullOrEmpty(info.StatusMessage))
                {
                    return Visibility.Visible;
                }
            }
            // Collapsed removes the element from layout. StringVisibleConverter below uses Hidden
            // instead, which keeps the space reserved.
            return Visibility.Collapsed;
        }
    }

    class StringVisibleConverter : ConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string values and empty strings are treated alike.
            if (value is string && !String.IsNullOrEmpty(value as string))
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Hidden;
            }
        }
    }
}
