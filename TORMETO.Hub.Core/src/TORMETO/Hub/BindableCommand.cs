/*
 * Adapts a delegate and an optional predicate to WPF's ICommand so view models can bind buttons to
 * methods. CanExecuteChanged is routed to CommandManager.RequerySuggested, so WPF re-asks
 * CanExecute on its own re-evaluations instead of the command raising events itself. The command
 * parameter is ignored by both members.
 */
using System;
using System.Windows.Input;

namespace TORMETO.Hub
{
    /// <summary>
    /// デリゲートを実行するコマンドです。実行可否は WPF のコマンド再評価のたびに問い合わせます。
    /// </summary>
    internal class BindableCommand : ICommand
    {
        private readonly Action m_Execute;
        private readonly Func<bool> m_CanExecute;

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="execute">実行する処理。</param>
        /// <param name="canExecute">実行できるかを返す処理。省略時は常に実行できます。</param>
        public BindableCommand(Action execute, Func<bool> canExecute = null)
        {
            m_Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // Null is allowed here and makes CanExecute return true.
            m_CanExecute = canExecute;
        }

        /// <summary>実行可否が変わった可能性があるときに発生します。</summary>
        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to the global RequerySuggested event, which WPF raises after
            // input and focus changes, so the predicate may run often and should be cheap.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>コマンドを実行できるかを返します。</summary>
        public bool CanExecute(object parameter) => m_CanExecute?.Invoke() ?? true;

        /// <summary>コマンドを実行します。</summary>
        public void Execute(object parameter) => m_Execute();
    }
}
