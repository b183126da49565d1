/*
 * Answers the message boxes the code under test shows: a Windows Forms timer ticks every 50 ms and
 * finds each visible MessageBoxForm. It records the form's text and closes it with the next queued
 * answer, or OK once the queue is empty. Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>
	/// Answers the message boxes the code under test shows, in order, and keeps their texts.
	/// </summary>
	public class MessageBoxes : IDisposable
	{
		private readonly Queue<DialogResult> m_answers;
		private readonly Timer m_timer = new Timer();

		public MessageBoxes(params DialogResult[] answers)
		{
			m_answers = new Queue<DialogResult>(answers);
			Texts = new List<string>();
			m_timer.Interval = 50;
			m_timer.Tick += delegate { Answer(); };
			m_timer.Start();
		}

		public List<string> Texts { get; private set; }

		private void Answer()
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
			{
				// The text is read from the form's private msgbox_text field by reflection.
				Texts.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
				// Setting DialogResult closes a modal form with that result.
				form.DialogResult = m_answers.Count > 0 ? m_answers.Dequeue() : DialogResult.OK;
			}
		}

		public void Dispose()
		{
			m_timer.Dispose();
		}
	}
}
