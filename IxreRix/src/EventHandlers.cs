/*
 * Declares the delegate types used for thread events and user messages, each taking a sender and
 * event arguments.
 */
using System;
using System.Windows.Forms;
using SQLDMO;
using SQLINITXLib;
using SQLMERGXLib;
using HELPERSLib;
using SPEncrypt;
using SPLICENSELib;

namespace IxreRix
{
    public delegate void DMOThreadEvent(object sender, EventArgs e);
    public delegate void UserMessageEvent(object sender, clsMessageEventArgs e);
}
