/*
 * Adds property-change notification to a TormetoDialog so controls can bind to its properties. A
 * property setter passes its backing field to Set, which stores the new value and raises
 * PropertyChanged only when the value actually differs.
 */
using TORMETO.UITools;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace System.Windows.Forms
{
    /// <summary>
    /// INotifyPropertyChanged イベントを実装したダイアログの抽象基底クラス
    /// </summary>
    public class BindableDialog : TormetoDialog, INotifyPropertyChanged
    {
        /// <summary>プロパティが変更されたときに発生するイベントを取得および設定します。</summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>PropertyChanged イベントを発生させます。</summary>
        /// <param name="propertyName">変更されたプロパティの名前を指定します。</param>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Handlers run synchronously on the thread that set the property, and nothing happens
            // when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>プロパティ値を変更し、変更をPropertyChanged通知します。</summary>
        /// <typeparam name="T">プロパティの型を指定します。</typeparam>
        /// <param name="field">値を格納している変数への参照を指定します。(プロパティのfiledを直接指定します。)</param>
        /// <param name="newValue">変更を通知するプロパティの新しい値を指定します。</param>
        /// <param name="propertyName">変更されたプロパティの名前を指定します。</param>
        /// <returns>プロパティの通知が生じた場合は true、生じなかった場合は false を返します。</returns>
        protected bool Set<T>(ref T field, T newValue, [CallerMemberName]string propertyName = null)
        {
            // The type's default equality comparer decides, so assigning an equal value (for
            // example a string with the same content) returns false, leaves the field alone and
            // raises no event.
            if (EqualityComparer<T>.Default.Equals(field, newValue))
                return false;

            field = newValue;
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
