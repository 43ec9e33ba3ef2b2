using System;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary> Helper class for creating new Forms in their own threads. </summary>
	class FormStarter
	{
		/// <summary>  Creates a new Thread that returns a new instance of a Form class. </summary>
		public FormStarter(Type type, object[] parameters)
		{
			this.type = type;
			this.parameters = parameters;
			Thread thread = new Thread( new ThreadStart(Run));
			// Windows Forms needs a single-threaded apartment for the form's thread.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}
		
		/// <summary> Creates the form and runs its message loop. </summary>
		private void Run()
		{
			try
			{
				// Determine parameter types
				Type[] paramTypes = new Type[parameters.Length];
				int i;
				for(i=0; i<parameters.Length; i++)
				{
					// A null parameter throws here; constructor matching uses exact runtime
					// types.
					paramTypes[i] = parameters[i].GetType();
				}
				// Get the constructor based upon the parameter types and create an instance
				ConstructorInfo ctor = type.GetConstructor(paramTypes);
				form = (Form)ctor.Invoke(parameters);
			}
			catch(Exception e)
			{
				// The caller, which waits for the form, throws this in its place.
				error = e;
				return;
			}
			// Add this form onto the list of all forms
			Base.forms.Add(form);
			// Starts a message loop processing for the current thread.
			Application.Run(form);
			// Remove the form when it is disposed of.
			Base.forms.Remove(form);
		}
		
		/// <summary> Creates a new form object on a different thread. </summary>
		public static Form CreateForm(string formClass)
		{
			return CreateForm(formClass, new object[]{});
		}
		
		/// <summary>
		/// Creates a new form object on a different thread. Under Mono the form is made and shown on
		/// the main window's thread instead, so that one thread reads X events: after it scrolls a
		/// window, Mono's X11 driver waits for that window's expose event, which another thread's
		/// message loop could take.
		/// </summary>
		public static Form CreateForm(string formClass, object[] parameters)
		{
			Type type = Type.GetType(formClass);
			if (Type.GetType("Mono.Runtime") != null)
			{
				if (mainWindow != null && mainWindow.InvokeRequired)
				{
					return (Form)mainWindow.Invoke(new Func<string, object[], Form>(CreateForm), formClass, parameters);
				}
				Form form = (Form)Activator.CreateInstance(type, parameters);
				Base.forms.Add(form);
				form.Closed += delegate { Base.forms.Remove(form); };
				form.Show();
				return form;
			}
			FormStarter formStarter = new FormStarter(type, parameters);
			// Polls until the new thread has built the form, or failed to.
			while(formStarter.form == null && formStarter.error == null)
				Thread.Sleep(100);
			if(formStarter.error != null)
				throw new TargetInvocationException("Could not create " + formClass + ".", formStarter.error);
			return formStarter.form;
		}
		
		/// <summary> The main window, whose thread makes the forms under Mono. </summary>
		public static Form mainWindow;

		/// <summary> The class type of the form we are to instantiate. </summary>
		private Type type;
		
		/// <summary> The form object of the form we are to instantiate. </summary>
		private Form form;
		
		/// <summary> Why the form could not be made, if it could not. </summary>
		private Exception error;
		
		/// <summary> Any parameters for the constructor of the form object. </summary>
		private object[] parameters;
		
	}
}
