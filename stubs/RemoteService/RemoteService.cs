// Stand-in for the AppInfoCenter remote service, which is not part of this project.
// It serves IRemoteService over .NET Remoting where RemoteServiceUrl points, keeps every item it
// receives in a queue and prints one line for each: type, CategoryName, PageName, message or
// exception, and the whole item as JSON, separated by tabs.
// Usage: mono RemoteService.exe PORT NAME (RemoteServiceUrl tcp://127.0.0.1:PORT/NAME)
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Newtonsoft.Json;
using AppInfoCenter.Common.Entity;
using AppInfoCenter.Common.Interface;

namespace AppInfoCenter.Stubs
{
    public class RemoteService : MarshalByRefObject, IRemoteService
    {
        private readonly Queue<AbstractInfo> queue = new Queue<AbstractInfo>();

        public void ProcessException(List<AbstractInfo> infoList)
        {
            lock (queue)
            {
                foreach (AbstractInfo info in infoList)
                {
                    queue.Enqueue(info);

                    var log = info as LogInfo;
                    var exception = info as ExceptionInfo;
                    string text = log != null ? log.Message
                        : exception != null ? exception.Exception.GetType().Name + ": " + exception.Exception.Message
                        : string.Empty;

                    Console.WriteLine(string.Join("\t", info.GetType().Name, info.CategoryName, info.PageName, text, JsonConvert.SerializeObject(info)));
                }
            }
        }

        public int GetMemoryQueueLength()
        {
            lock (queue)
            {
                return queue.Count;
            }
        }

        // Served for as long as the process runs, not for a lease's five minutes.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public static void Main(string[] args)
        {
            ChannelServices.RegisterChannel(new TcpChannel(int.Parse(args[0])), false);
            RemotingServices.Marshal(new RemoteService(), args[1]);
            Console.WriteLine("RemoteService stand-in at tcp://127.0.0.1:{0}/{1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
