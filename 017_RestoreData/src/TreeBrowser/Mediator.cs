using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace RestoreData.TreeBrowser
{
    /// <summary>
    /// All state is static, so every Mediator object shares the same lists and the same current
    /// list.
    /// </summary>
    public class Mediator
    {
        public static List<MultiDictionary<string, IColleague>> mMasterList = new List<MultiDictionary<string, IColleague>>();
        public static MultiDictionary<string, IColleague> mCurrentList = null;
        public static int mCurrentMediator = -1;

        public void AddInstance()
        {
            mMasterList.Add(new MultiDictionary<string, IColleague>());
            // The new list becomes current, and mCurrentMediator is set to its index.
            mCurrentMediator = mMasterList.Count - 1;
            mCurrentList = mMasterList[mCurrentMediator];
        }

        public static void Clean()
        {
            mMasterList.Clear();
            mCurrentMediator = -1;
        }

        public static void SetCurrentInstance(int index)
        {
            mCurrentMediator = index;
            mCurrentList = mMasterList[index];
        }

        public static void RemoveInstance(int index)
        {
            mMasterList.RemoveAt(index);
            if (index <= mCurrentMediator)
            {
                mCurrentMediator--;
            }
            mCurrentList = mCurrentMediator >= 0 ? mMasterList[mCurrentMediator] : null;
        }

        /// <summary>
        /// Registers into whichever list is current at call time, so AddInstance or
        /// SetCurrentInstance must have run first.
        /// </summary>
        public void Register(IColleague colleague, params string[] messages)
        {
            //Add this instance of colleague to all messages in string[] message.
            foreach (var message in messages)
            {
                mCurrentList.AddValue(message, colleague);
            }
        }

        public static void NotifyColleagues(string message, object args)
        {
            /* Loop through all colleagues that have registered this message.  Check if there is a key.  Not all
            messages will have signups so check to see first if message has signups. */

            try
            {
                if (mCurrentList.ContainsKey(message))
                {
                    // Delivery is posted at idle priority on the UI dispatcher, and the list is
                    // read when the delegate runs. The surrounding try covers only the lookup and
                    // the posting, not the handlers.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (System.Threading.ThreadStart)delegate()
                    {
                        foreach (IColleague colleague in mCurrentList[message])
                        {
                            colleague.MessageNotification(message, args);
                        }
                    });
                }
            }
            catch
            {

            }
        }
    }
}
