/*
 * Ensures that only one out-of-browser instance runs, by using a local-messaging receiver named
 * after the xap's absolute path. A starting instance tries to listen on that name. If the name is
 * taken, it sends its own guid, and the running instance saves and closes. The new instance
 * retries every 200 ms for up to 5 s, then runs the done callback on the UI thread, or shows an
 * error and closes its own window on timeout. Listen and Send run on the UI thread while the
 * worker thread blocks on an AutoResetEvent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Messaging;
using System.Threading;

namespace DLPlayer
{
    public class AppSingleton
    {
        string message_name;
        LocalMessageReceiver Receiver;
        /// <summary>
        /// Static and random per process, so a receiver can tell its own message from another
        /// instance's.
        /// </summary>
        static Guid app_guid = Guid.NewGuid();
        Action done;
        public AppSingleton(Action done)
        {
            message_name = Application.Current.Host.Source.AbsolutePath;
            Receiver = new LocalMessageReceiver(message_name);
            Receiver.MessageReceived += new EventHandler<MessageReceivedEventArgs>(Receiver_MessageReceived);
            this.done = done;
        }
        /// <summary>
        /// Runs Listen on the UI thread and blocks until it reports. This only works because
        /// DoSingleton calls it from a worker thread; on the UI thread the wait would block the
        /// dispatcher it needs.
        /// </summary>
        bool TryStart()
        {
            bool ret = false;
            AutoResetEvent ev = new AutoResetEvent(false);
            System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
            {
                try
                {
                    Receiver.Listen();
                    ret = true;
                }
                catch (ListenFailedException)
                {
                }
                catch (System.Exception)
                {
                }
                ev.Set();
            });
            ev.WaitOne();
            return ret;
        }
        /// <summary>
        /// Waits only until SendAsync has been issued, not until the message is delivered.
        /// </summary>
        void Send()
        {
            AutoResetEvent ev = new AutoResetEvent(false);
            System.Windows.Threading.SmartDispatcher.BeginInvoke(() => 
            {
                try
                {
                    LocalMessageSender sender = new LocalMessageSender(message_name);
                    sender.SendCompleted += new EventHandler<SendCompletedEventArgs>(Sender_SendCompleted);
                    sender.SendAsync(app_guid.ToString());
                }
                catch
                {
                }
                ev.Set();
            });
            ev.WaitOne();
        }

        void Sender_SendCompleted(object sender, SendCompletedEventArgs e)
        {
        }

        /// <summary>
        /// In the browser no thread starts, so done never runs.
        /// </summary>
        public void Start()
        {
            if (Application.Current.IsRunningOutOfBrowser)
            {
                Thread th = new Thread(DoSingleton);
                th.Start();
            }
        }

        private void DoSingleton()
        {
            {
                int interval = 200;
                int timeout = 5000;
                // 5000 / 200 gives 25 attempts, each followed by a send and a 200 ms sleep.
                for (int i = 0; i < (timeout / interval); ++i)
                {
                    if (TryStart())
                    {
                        System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
                            {
                                done();
                            });
                        return;
                    }
                    else
                    {
                        Send();
                        Thread.Sleep(interval);
                    }
                }
                //タイムアウト。常駐アプリが異常終了している。
                System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
                {
                    string s = AppDL.ui_culture_is_ja ? "予期しない重大なエラーが発生したため終了します":"Exit now because unexpected important error has occurred.";
                    MessageBox.Show(s);
                    Application.Current.MainWindow.Close();
                });
            }

        }

        /// <summary>
        /// A message from another instance makes this one save on the UI thread. It waits for the
        /// save to finish, then queues the window close, so placement is stored before exit.
        /// </summary>
        void Receiver_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            e.Response = "response";
            if (Application.Current.IsRunningOutOfBrowser)
            {
                if (e.Message != app_guid.ToString())
                {
                    AutoResetEvent ev = new AutoResetEvent(false);
                    System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
                    {
                        AppDL.DoSave(this);
                        ev.Set();
                    });
                    ev.WaitOne();
                    System.Windows.Threading.SmartDispatcher.BeginInvoke(() =>
                    {
                        Application.Current.MainWindow.Close();//さようなら
                    });
                }
            }
        }
    }
}
