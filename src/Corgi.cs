/*
 * Hidden Rhino command that selects each document object whose id is in the static SelObjects
 * queue, which other code fills before running it. The queue is copied to a list for the call, and
 * any exception, including one from an unset queue, is swallowed so the command still returns
 * success.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.UI;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Linq;

namespace RhinoCommands
{
// Command for selecting objects by Guids
	[System.Runtime.InteropServices.Guid("CB42BE18-C4E5-4554-8181-519837FA8000")]
	[CommandStyle(Style.Hidden)]
	public class Corgi_HiddenSelectByID : Command
	{
		/// <summary>
		/// Static, so the queue outlives each run; ToList only reads it, so the ids stay queued
		/// after selection.
		/// </summary>
		static private ConcurrentQueue<Guid> _selObjects;
		static Corgi_HiddenSelectByID _instance;
		public Corgi_HiddenSelectByID()
		{
			_instance = this;
		}
		///<Summary>The only instance of the Corgi_HiddenSelectByID command.</summary>
		public static Corgi_HiddenSelectByID Instance
		{
			get { return _instance; }
		}
		public static ConcurrentQueue<Guid> SelObjects
		{ 
			get { return _selObjects; }
			set { _selObjects = value; }
		}
		public override string EnglishName
		{
			get { return "Corgi_HiddenSelectByID"; }
		}

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			try
			{
				doc.Objects.Select(_selObjects.ToList(), true);
			}
			catch (System.Exception)
			{
			}
			return Result.Success;
		}

	}

}
