namespace BitrixStub;

// Заглушка (stand-in) REST API Битрикс24: запускает облачный и коробочный порталы на 127.0.0.1
// и печатает их вебхуки. Порт — первый аргумент (по умолчанию 8024).
internal static class Program
{
    private static void Main(string[] args)
    {
        var server = new StubServer(args.Length > 0 ? int.Parse(args[0]) : 8024);
        Console.WriteLine("Заглушка Битрикс24 запущена.");
        Console.WriteLine("Облачный портал:    " + server.Cloud.Webhook);
        Console.WriteLine("Коробочный портал:  " + server.Boxed.Webhook);
        Thread.Sleep(Timeout.Infinite);
    }
}
