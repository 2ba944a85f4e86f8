// GalaSoft MvvmLight（MvvmLightLibs）の CommandWpf.RelayCommand / RelayCommand<T> の代替品。
// パッケージが手に入らないため、EDocConvert が呼ぶコンストラクターと RaiseCanExecuteChanged だけを WPF の CommandManager で実装する。
using System;
using System.Windows.Input;

namespace GalaSoft.MvvmLight.CommandWpf
{
    /// <summary>
    /// デリゲートを実行するコマンドです。
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action m_Execute;
        private readonly Func<bool> m_CanExecute;

        /// <summary>
        /// インスタンスを初期化します。keepTargetAlive は互換のためだけに受け取ります（常に強参照で保持します）。
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null, bool keepTargetAlive = false)
        {
            m_Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            m_CanExecute = canExecute;
        }

        /// <summary>
        /// 実行できるかどうかが変わったときに発生します。
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Every handler is attached to CommandManager.RequerySuggested, even when no
            // canExecute was given; MvvmLight attaches it only when canExecute is set.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// 実行できるかどうかを返します。
        /// </summary>
        public bool CanExecute(object parameter) => m_CanExecute?.Invoke() ?? true;

        /// <summary>
        /// 実行できる場合にコマンドを実行します。
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                m_Execute();
            }
        }

        /// <summary>
        /// 実行できるかどうかを再評価させます。
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// パラメーター付きのデリゲートを実行するコマンドです。
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> m_Execute;
        private readonly Func<T, bool> m_CanExecute;

        /// <summary>
        /// インスタンスを初期化します。keepTargetAlive は互換のためだけに受け取ります（常に強参照で保持します）。
        /// </summary>
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null, bool keepTargetAlive = false)
        {
            m_Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            m_CanExecute = canExecute;
        }

        /// <summary>
        /// 実行できるかどうかが変わったときに発生します。
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// 実行できるかどうかを返します。
        /// </summary>
        public bool CanExecute(object parameter) => m_CanExecute?.Invoke(parameter is T value ? value : default(T)) ?? true;

        /// <summary>
        /// 実行できる場合にコマンドを実行します。
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                // A parameter that is not a T is passed on as default(T), and CanExecute does the
                // same; MvvmLight tries Convert.ChangeType first.
                m_Execute(parameter is T value ? value : default(T));
            }
        }

        /// <summary>
        /// 実行できるかどうかを再評価させます。
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
