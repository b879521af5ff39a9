/*
 * Passes a mode number and a string to subscribers through one event: a caller invokes DataTrance,
 * which wraps both values in a ClassFileInfoEventArg and raises OnTrance. Deriving from
 * MarshalByRefObject lets callers reach an instance by reference across application-domain
 * boundaries.
 */
using System;
using System.IO;      // ファイル入出力
using System.Xml.Serialization;   // シリアライザ
using System.Runtime.Remoting.Lifetime;

namespace Common
{
    // MarshalByRefObject クラスをリモート処理できるように宣言する。
    public class ClassFileInfo : MarshalByRefObject
    {
        // Delegate
        public delegate void CallEventHandler(ClassFileInfoEventArg e);
        public class ClassFileInfoEventArg : EventArgs
        {
            private int m_mode;
            public int Mode
            {
                get { return m_mode; }
                set { m_mode = value; }
            }

            private string m_argString = "";

            public string ArgString
            {
                get { return m_argString; }
                set { m_argString = value; }
            }

            public ClassFileInfoEventArg(int iMode,string argString)
            {
                m_mode = iMode;
                m_argString = argString;
            }
        }
        public event CallEventHandler OnTrance;
        /// <summary>
        /// With no subscriber attached the call does nothing. Handlers run synchronously on the
        /// caller's thread in subscription order, and an exception thrown by one of them stops the
        /// rest.
        /// </summary>
        public void DataTrance(int iMode,string argString)
        {
            //イベントを発生させる処理
            //通知する相手がいる場合にイベントを呼び出す
            if (OnTrance != null)
            {
                //イベントを呼び出す時はEventArgsを継承して作成した
                //e(ClassFileInfoEventArgクラス)に
                //処理を行うメソッドに渡したい値をプロパティに入れ、メソッドに渡す
                OnTrance(new ClassFileInfoEventArg(iMode,argString));
            }
        }
    }
}
