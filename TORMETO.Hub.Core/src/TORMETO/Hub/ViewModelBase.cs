using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TORMETO.Hub
{
    /// <summary>
    /// プロパティの変更を通知する ViewModel の基底クラスです。
    /// </summary>
    internal abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>プロパティが変更されたときに発生します。</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティ値を変更し、変わった場合は PropertyChanged を通知します。
        /// </summary>
        /// <typeparam name="T">プロパティの型。</typeparam>
        /// <param name="field">値を格納しているフィールド。</param>
        /// <param name="newValue">新しい値。</param>
        /// <param name="propertyName">プロパティ名。</param>
        /// <returns>値が変わった場合は true。</returns>
        protected bool Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            // An unchanged value returns false and raises no event, which avoids redundant
            // notifications and binding update loops.
            if (EqualityComparer<T>.Default.Equals(field, newValue))
                return false;

            field = newValue;
            // The field is assigned before the event is raised so handlers read the new value.
            // propertyName defaults to the calling setter's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
