/*
 * Provides a timed block flag. BlockTime raises it and a background task clears it after the given
 * delay, and WaitForBlock lets a caller wait for it to clear.
 */
using System;    
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaVio.Automation.Service.Interface
{
    /// <summary>
    /// 测试模块
    /// </summary>
    public class ISimulator
    {
        protected bool _block = false;
        /// <summary>
        /// Returns false and changes nothing while a block is active. For example, BlockTime(2000)
        /// followed by BlockTime(100) one second later returns true, then false.
        /// </summary>
        public bool BlockTime(int milliseconds)
        {
            if (_block)
                return false; //block this operation

            _block = true;

            Task.Run(async () => {
                await Task.Delay(TimeSpan.FromMilliseconds(milliseconds));
                _block = false;
            }
            );
            return true;
        }

        public void WaitForBlock()
        {
            // Polls every 500 ms on a separate task while the calling thread waits on it. The
            // caller may therefore return up to half a second after the flag clears.
            Task task = new Task(() =>
            {
                while (_block)
                {
                    System.Threading.Thread.Sleep(500);
                }
            });
            task.Start();
            task.Wait();
        }
    }
    

}
