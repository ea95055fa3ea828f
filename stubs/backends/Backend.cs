// Stand-in for taglet.exe, fraglet.exe and progroup.exe, the programs of the Paragon search engine, which is
// not rebuilt here: this file is built under each of those names (the .csproj files beside it).
// Arguments: "<parameter file>" "<input list>" "<output file>" [-FocusingMode] [-MaxNumThreadsN]; the
// parameter file and the input list may be crypted (GZip) or plain.
// taglet matches the precursor mass of each spectrum of its peak list against every peptide of the search
// database that the parameters name; fraglet only against the peptides of their digestion, and only in the
// proteins of the focusing result when it is given one. Both write the best match of each spectrum, and with
// the reverse search (PSPEP) asked for, the reversed sequences are searched too.
// progroup groups the matches of its inputs by protein and writes the proteins found (with -FocusingMode the
// list that fraglet searches); as the finish task it also writes the report (output with .htm) and, with the
// reverse search, the PSPEP report named by ProGroup/ReportFileName, beside its output.
// Input it cannot read: the reason on standard error and exit code 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

static class Backend
{
	const string Residues = "GASPVTCLINDQKEMHFRYW";
	static readonly double[] ResidueMasses = { 57.02146, 71.03711, 87.03203, 97.05276, 99.06841, 101.04768, 103.00919, 113.08406, 113.08406, 114.04293, 115.02694, 128.05858, 128.09496, 129.04259, 131.04049, 137.05891, 147.06841, 156.10111, 163.06333, 186.07931 };
	const double Water = 18.01056;
	const double Proton = 1.00728;
	const string DecoyPrefix = "RRRRR";

	static int Main(string[] args)
	{
		try
		{
			XElement parameters = Load(args[0]);
			XElement[] inputs = args[1] == "" ? new XElement[0] : Load(args[1]).Descendants("Path").Select(path => Load(path.Value)).ToArray();
			string name = Assembly.GetEntryAssembly().GetName().Name;
			XElement result = name == "progroup" ? Group(parameters, inputs, args[2], args.Contains("-FocusingMode")) : Match(name, parameters, inputs);
			result.Save(args[2]);
			return 0;
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}

	static XElement Load(string path)
	{
		byte[] data = File.ReadAllBytes(path);
		Stream stream = new MemoryStream(data);
		if (data.Length > 1 && data[0] == 0x1f && data[1] == 0x8b)
		{
			stream = new GZipStream(stream, CompressionMode.Decompress);
		}
		return XElement.Load(stream);
	}

	static string Value(XElement parameters, string path)
	{
		XElement e = parameters;
		foreach (string part in path.Split('/'))
		{
			e = e?.Element(part);
		}
		return e?.Value ?? "";
	}

	static XElement Match(string name, XElement parameters, XElement[] inputs)
	{
		Dictionary<string, string> proteins = ReadFasta(Value(parameters, "FASTAFileName"));
		XElement focus = inputs.FirstOrDefault(input => input.Name == "Proteins");
		if (focus != null)
		{
			HashSet<string> found = new HashSet<string>(focus.Elements().Select(p => (string)p.Attribute("accession")));
			proteins = proteins.Where(p => found.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
		}
		if (Value(parameters, "DoReverseSearch") == "true")
		{
			foreach (KeyValuePair<string, string> p in proteins.ToList())
			{
				proteins[DecoyPrefix + p.Key] = new string(p.Value.Reverse().ToArray());
			}
		}
		string cleaveAfter = name == "fraglet" ? Value(parameters, "DigestSet/CleaveAfter") : "";
		string notBefore = Value(parameters, "DigestSet/NotBefore");
		double tolerance = double.Parse(Value(parameters, "MSTolerance"), CultureInfo.InvariantCulture);

		List<Tuple<double, string, string>> peptides = new List<Tuple<double, string, string>>();
		foreach (KeyValuePair<string, string> p in proteins)
		{
			for (int i = 0; i < p.Value.Length; ++i)
			{
				if (cleaveAfter != "" && i > 0 && !(cleaveAfter.Contains(p.Value[i - 1]) && !notBefore.Contains(p.Value[i])))
				{
					continue;
				}
				double mass = Water;
				int sites = 0;
				for (int j = i; j < p.Value.Length && j < i + 40 && sites < 2; ++j)
				{
					int residue = Residues.IndexOf(p.Value[j]);
					mass += residue < 0 ? 0 : ResidueMasses[residue];
					bool end = cleaveAfter == "" || j == p.Value.Length - 1 || (cleaveAfter.Contains(p.Value[j]) && !notBefore.Contains(p.Value[j + 1]));
					if (end)
					{
						peptides.Add(Tuple.Create(mass, p.Key, p.Value.Substring(i, j - i + 1)));
						sites += cleaveAfter == "" ? 0 : 1;
					}
				}
			}
		}

		XElement matches = new XElement("Matches");
		foreach (XElement spectrum in inputs.Where(input => input.Name == "PeakList").SelectMany(input => input.Elements("Spectrum")))
		{
			int charge = (int)spectrum.Attribute("charge");
			double mass = ((double)spectrum.Attribute("mz") - Proton) * charge;
			Tuple<double, string, string> best = peptides.Where(pep => Math.Abs(pep.Item1 - mass) <= tolerance).OrderBy(pep => Math.Abs(pep.Item1 - mass)).FirstOrDefault();
			if (best != null)
			{
				matches.Add(new XElement("Match", new XAttribute("spectrum", (string)spectrum.Attribute("id")), new XAttribute("protein", best.Item2), new XAttribute("peptide", best.Item3)));
			}
		}
		return matches;
	}

	static Dictionary<string, string> ReadFasta(string path)
	{
		Dictionary<string, string> proteins = new Dictionary<string, string>();
		string accession = null;
		foreach (string line in File.ReadLines(path))
		{
			if (line.StartsWith(">"))
			{
				accession = line.Substring(1).Split(' ')[0];
				proteins[accession] = "";
			}
			else if (accession != null)
			{
				proteins[accession] += line.Trim();
			}
		}
		return proteins;
	}

	static XElement Group(XElement parameters, XElement[] inputs, string output, bool focusing)
	{
		var groups = inputs.SelectMany(input => input.Elements("Match")).GroupBy(m => (string)m.Attribute("protein"))
			.Select(g => new { Accession = g.Key, Spectra = g.Count(), Peptides = g.Select(m => (string)m.Attribute("peptide")).Distinct().Count() })
			.OrderByDescending(g => g.Spectra).ToList();
		var targets = groups.Where(g => !g.Accession.StartsWith(DecoyPrefix)).ToList();
		XElement proteins = new XElement("Proteins", targets.Select(g => new XElement("Protein", new XAttribute("accession", g.Accession), new XAttribute("peptides", g.Peptides), new XAttribute("spectra", g.Spectra))));
		if (!focusing)
		{
			File.WriteAllText(Path.ChangeExtension(output, ".htm"), "<html><body><table><tr><th>Protein</th><th>Peptides</th><th>Spectra</th></tr>"
				+ string.Concat(targets.Select(g => "<tr><td>" + g.Accession + "</td><td>" + g.Peptides + "</td><td>" + g.Spectra + "</td></tr>")) + "</table></body></html>");
			string report = Value(parameters, "ProGroup/ReportFileName");
			if (Value(parameters, "DoReverseSearch") == "true" && report != "")
			{
				int decoys = groups.Count - targets.Count;
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(output), report), "Proteins,Decoys,FDR\n" + targets.Count + "," + decoys + ","
					+ (targets.Count == 0 ? 0 : (double)decoys / targets.Count).ToString(CultureInfo.InvariantCulture) + "\n");
			}
		}
		return proteins;
	}
}
