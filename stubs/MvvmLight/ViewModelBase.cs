// GalaSoft MvvmLight（MvvmLightLibs）の ViewModelBase の代替品。
// パッケージが手に入らないため、EDocConvert が呼ぶ Set と RaisePropertyChanged だけを INotifyPropertyChanged で実装する。
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalaSoft.MvvmLight
{
    /// <summary>
    /// プロパティ変更を通知する ViewModel の基底クラスです。
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// プロパティの値が変わったときに発生します。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティの変更を通知します。
        /// </summary>
        public virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 値が変わるときだけフィールドに設定して変更を通知します。
        /// </summary>
        /// <returns>値が変わった場合は true。</returns>
        protected bool Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue))
            {
                return false;
            }

            field = newValue;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// 値が変わるときだけフィールドに設定して変更を通知します。broadcast（Messenger への配信）はこの代替品にはありません。
        /// </summary>
        /// <returns>値が変わった場合は true。</returns>
        protected bool Set<T>(ref T field, T newValue, bool broadcast, [CallerMemberName] string propertyName = null)
        {
            if (broadcast)
            {
                throw new NotSupportedException("broadcast はサポートされていません。");
            }

            return Set(ref field, newValue, propertyName);
        }
    }
}
