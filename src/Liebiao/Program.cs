/*
 * Declares the application's single-threaded-apartment entry point, whose body is empty.
 */
using System;
using Openlab.Utils.Ini;
using HouseCommon;

namespace Liebiao
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
        }
    }
}
