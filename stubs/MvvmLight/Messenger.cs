// GalaSoft MvvmLight（MvvmLightLibs）の Messaging.Messenger の代替品。
// パッケージが手に入らないため、EDocConvert が呼ぶ Default、Register、Send、Unregister だけを実装する（受信者は Unregister まで強参照で保持する）。
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// 型ごとにメッセージを受信者へ配信します。
    /// </summary>
    public class Messenger
    {
        private readonly List<KeyValuePair<object, Delegate>> m_Registrations = new List<KeyValuePair<object, Delegate>>();

        /// <summary>
        /// 既定のインスタンスを取得します。
        /// </summary>
        public static Messenger Default { get; } = new Messenger();

        /// <summary>
        /// TMessage 型のメッセージを受け取るアクションを登録します。
        /// </summary>
        public void Register<TMessage>(object recipient, Action<TMessage> action)
        {
            if (recipient == null) throw new ArgumentNullException(nameof(recipient));
            if (action == null) throw new ArgumentNullException(nameof(action));

            lock (m_Registrations)
            {
                m_Registrations.Add(new KeyValuePair<object, Delegate>(recipient, action));
            }
        }

        /// <summary>
        /// TMessage 型のメッセージを登録済みのアクションへ配信します。
        /// </summary>
        public void Send<TMessage>(TMessage message)
        {
            Action<TMessage>[] actions;
            lock (m_Registrations)
            {
                actions = m_Registrations.Where(r => r.Value.GetType() == typeof(Action<TMessage>)).Select(r => (Action<TMessage>)r.Value).ToArray();
            }

            foreach (var action in actions)
            {
                action(message);
            }
        }

        /// <summary>
        /// 受信者の TMessage 型の登録を解除します。
        /// </summary>
        public void Unregister<TMessage>(object recipient)
        {
            lock (m_Registrations)
            {
                m_Registrations.RemoveAll(r => ReferenceEquals(r.Key, recipient) && r.Value.GetType() == typeof(Action<TMessage>));
            }
        }
    }
}
