// Stand-in for the card's driver: sends the one request given on its command line to vsc's agent
// over its named pipe and prints the answer. Usage: mono vsc-driver.exe identities
//                                                   mono vsc-driver.exe authorize Sign
using System;
using System.IO;
using System.IO.Pipes;

class Program
{
    static int Main(string[] args)
    {
        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "vsc-eidas-agent", PipeDirection.InOut))
        {
            pipe.Connect(5000);
            StreamWriter writer = new StreamWriter(pipe);
            writer.WriteLine(string.Join(" ", args));
            writer.Flush();
            string answer = new StreamReader(pipe).ReadLine();
            Console.WriteLine(answer);
            return answer != null && answer.StartsWith("OK ") ? 0 : 1;
        }
    }
}
