// Stand-in for vStripsWorker.dll, the main program itself, which the update server delivers into INST:
// it only says that it started, with the id and the args the launcher gave it, and asks for nothing more.
using System;

namespace vStrips {
    public class Program {
        public static object Main(string id, string[] args) {
            Console.WriteLine("vStrips main program started, id {0}, args [{1}]", id, string.Join(" ", args));
            return null;
        }
    }
}
