// Runs the device stand-in (Device.cs) on one end of a serial line until the process is ended.
// Usage: Device <port path> [--protected]
namespace DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Device <port path> [--protected]");
                return 2;
            }

            Device device = new Device(args[0], args.Contains("--protected"));
            device.Start();
            Console.WriteLine("device ready on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
