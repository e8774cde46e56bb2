/*
 * Execute fits the TimerCallback signature and runs Run, swallowing any exception; Run does
 * nothing by default.
 */
namespace ServiceHoaDonDauVao
{
    public abstract class Job 
    {
        public virtual void Execute(object state)
        {
            try
            {
                Run();
            }
            catch { }
        }
        public virtual void Run() { }
    }
}
