/*
 * Translates the two database authentication types to Japanese display labels and back for WPF
 * bindings; both methods must use identical label strings, because ConvertBack matches the text
 * exactly.
 */
using TORMETO.BaseFramework;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EDocConvert
{
    public class CertifyTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DatabaseCertifyType)
            {
                var typed = (DatabaseCertifyType)value;
                switch (typed)
                {
                    case DatabaseCertifyType.Sql: return "SQL Server 認証";
                    case DatabaseCertifyType.IntegratedWindows: return "Windows 認証";
                    // Any enum member other than the two mapped ones throws rather than showing a
                    // blank label.
                    default: throw new NotSupportedException();
                }
            }
            // Non-enum input, such as null, returns UnsetValue so the binding uses its fallback.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                var typed = (string)value;
                switch (typed)
                {
                    case "SQL Server 認証": return DatabaseCertifyType.Sql;
                    case "Windows 認証": return DatabaseCertifyType.IntegratedWindows;
                    default: throw new NotSupportedException();
                }
            }
            // Unlike Convert, non-string input here throws instead of returning UnsetValue.
            throw new NotSupportedException();
        }
    }
}
