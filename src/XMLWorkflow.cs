using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// A workflow defined in Workflows.xml: a workflow element with its task elements.
	/// </summary>
	public class XMLWorkflow : IWorkflow
	{
		readonly string _xmlID;
		readonly string _parameterTemplate;
		readonly Task[] _tasks;
		string _id = "";

		/// <summary>
		/// Reads the workflow element the reader is on, up to its end.
		/// </summary>
		public XMLWorkflow(XmlTextReader xml)
		{
			_xmlID = xml.GetAttribute("id");
			_parameterTemplate = xml.GetAttribute("template") ?? "param_template.xml";
			List<Task> tasks = new List<Task>();
			if (!xml.IsEmptyElement)
			{
				while (xml.Read() && !(xml.NodeType == XmlNodeType.EndElement && xml.Name.ToLower() == "workflow"))
				{
					if (xml.NodeType == XmlNodeType.Element && xml.Name.ToLower() == "task")
					{
						tasks.Add(new ExecutableTask(xml));
					}
				}
			}
			_tasks = tasks.ToArray();
			Link();
		}

		XMLWorkflow(XMLWorkflow original)
		{
			_xmlID = original._xmlID;
			_parameterTemplate = original._parameterTemplate;
			_tasks = Array.ConvertAll(original._tasks, task => task.Clone());
			Link();
		}

		/// <summary>
		/// Points each task at the tasks of this workflow that it names.
		/// </summary>
		void Link()
		{
			foreach (Task task in _tasks)
			{
				task._dependencies = Array.ConvertAll(task._dependentIDs ?? new string[0], name => Array.Find(_tasks, t => t.Name == name));
			}
		}

		public XMLWorkflow Clone()
		{
			return new XMLWorkflow(this);
		}

		public string XmlID
		{
			get { return _xmlID; }
		}

		/// <summary>
		/// The parameter template in the workflow directory.
		/// </summary>
		public string ParameterTemplate
		{
			get { return _parameterTemplate; }
		}

		/// <summary>
		/// Setting the ID names the tasks and their files for it.
		/// </summary>
		public string ID
		{
			get { return _id; }
			set
			{
				_id = value;
				for (int i = 0; i < _tasks.Length; ++i)
				{
					_tasks[i].WorkflowID = value;
					_tasks[i].TaskID = value + "_" + i;
					_tasks[i].Input = string.Join(" ", _tasks[i].Input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(name => Task.WithID(name, value)));
				}
			}
		}

		public Task[] Tasks
		{
			get { return _tasks; }
		}

		public string Results
		{
			get { return _tasks[_tasks.Length - 1].Output; }
		}
	}
}
