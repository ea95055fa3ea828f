/*
 * Parses every workflow element in the XML (the element name is matched without regard to case)
 * into an XMLWorkflow and keys it by XmlID in a sorted list, where a duplicate ID makes Add throw.
 * Produce turns the search settings into one of five workflow names taken from the translation's
 * "Workflows" list, looks that workflow up and returns a clone. Because a clone is returned,
 * changes the caller makes leave the stored workflow unchanged.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using ABSciex.ProteinObjects;
using ABSciex.Utils;
using System.Security.Cryptography;
using System.Security;

namespace ABI.ProteinPilot.WorkflowEngine
{
	/// <summary>
	/// Reads workflow definitions from XML and produces the workflow for given search settings.
	/// </summary>
	public class WorkflowXMLFactory
	{
		string parameterFileName="";
		SortedList workflows = new SortedList();

		public WorkflowXMLFactory(XmlTextReader xml)
		{

			while(xml.Read()==true)
			{
				if(xml.NodeType==XmlNodeType.Element)
				{
					switch(xml.Name.ToLower())
					{
						
						case "workflow":
						{
							XMLWorkflow flow = new XMLWorkflow(xml);
							workflows.Add(flow.XmlID,flow);
							break;
						}
						
					}
				}
			}
		}
		#region properties

		public string ParameterFileName
		{
			get{return parameterFileName;}
		}
		#endregion
		public XMLWorkflow Produce(UISettings uisettings, ParameterTranslation UIT, bool distributed)
		{
			// The response value is looked up by the search effort name; a negative value together
			// with a digestion other than "none" selects the fraglet-only workflow.
			float res = UIT.GetResponseCurve("RESPONSE_CURVE:2")[uisettings.SearchEffortName];
			string wfName = UIT.GetUserInputList("Workflows")[ "FragletOnlySearch" ].Value;
			if ((res < 0) && (uisettings.Digestion.ToLower() != "none"))
			{
				wfName = UIT.GetUserInputList("Workflows")[ "FragletOnlySearch" ].Value;
			}
			else if(distributed)
			{
				// A digestion of "none", in any case, selects a taglet-only workflow; for example,
				// "Trypsin" with distributed false and a non-negative response selects
				// DefaultLocalSearch.
				if ( uisettings.Digestion.ToLower() == "none" )
				{
					wfName = UIT.GetUserInputList("Workflows")[ "TagletOnlyDistributedWorkflow" ].Value;
				}
				else
				{
					wfName = UIT.GetUserInputList("Workflows")[ "DefaultDistributedWorkflow" ].Value;
				}
			}
			else
			{
				if ( uisettings.Digestion.ToLower() == "none" )
				{
					wfName = UIT.GetUserInputList("Workflows")[ "TagletOnlyLocalWorkflow" ].Value;
				}
				else
				{
					wfName = UIT.GetUserInputList("Workflows")[ "DefaultLocalSearch" ].Value;
				}
			}
			XMLWorkflow flow = (XMLWorkflow)workflows[wfName];
			return flow.Clone();
		}
	
	}
}
