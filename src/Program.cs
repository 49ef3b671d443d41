/*
 * Starts the Windows Forms message loop, showing UpdateForm as the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace BelmeNo
{
    public static class Program
    {
        /// <summary>
        /// 程序入口
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new UpdateForm());
        }
    }
}
