/*
 * Declares two delegate types with the standard sender-and-EventArgs event signature, so events
 * can be declared with either one.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing.Imaging;

namespace BrideZo
{
    public delegate void DragCompleteEventHandler(Object sender, EventArgs e);
    public delegate void DetailsChangedEventHandler(Object sender, EventArgs e);
}
