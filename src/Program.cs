using System;

namespace Talnotor.App
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {



        }
    }
}
