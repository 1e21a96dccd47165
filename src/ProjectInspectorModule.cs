/*
 * Registers one View command with the host. Invoking it brings an existing ProjectInspector dock
 * view forward. Otherwise it builds a new dock view filled by a PIForm, subscribes the form's
 * handlers to the host's track, event and activation events, and then loads the view.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using Sony.Vegas;

namespace ProjectInspector
{
	public class ProjectInspectorModule : ICustomCommandModule
	{
		private Vegas myVegas;
		private CustomCommand piCommand = new CustomCommand(CommandCategory.View, "ProjectInspector");

		public void InitializeModule(Vegas vegas)
		{
			myVegas = vegas;
			piCommand.DisplayName = "Project Inspector";
			piCommand.Invoked += new EventHandler(this.piCommand_Invoked);
		}

		public ICollection GetCustomCommands()
		{
			return new CustomCommand[] { piCommand };
		}

		private void piCommand_Invoked(object sender, EventArgs e)
		{
			// This name must match the DockableControl's name below; otherwise each invocation
			// would add another view and another set of subscriptions.
			if(myVegas.ActivateDockView("ProjectInspector"))
				return;

			DockableControl dock = new DockableControl("ProjectInspector");
			PIForm piForm = new PIForm(myVegas);
			piForm.Dock = DockStyle.Fill;
			dock.Controls.Add(piForm);
			myVegas.TrackCountChanged += new EventHandler(piForm.HandlePIChanges);
			myVegas.TrackStateChanged += new EventHandler(piForm.HandlePIChanges);
			myVegas.TrackEventCountChanged += new EventHandler(piForm.HandlePIChanges);
			myVegas.TrackEventStateChanged += new EventHandler(piForm.HandlePIChanges);
			myVegas.AppActivated += new EventHandler(piForm.HandleAppActivate);
			myVegas.AppDeactivate += new EventHandler(piForm.HandleAppDeActivate);
			myVegas.LoadDockView(dock);
		}
	}
}
