/*
 * Collects diagnostic rows about direct calls when the CPP2IL_CALLTARGET_PROBE environment
 * variable names an output path, and does nothing otherwise. Record runs once per method and adds
 * one tab-separated row per literal call target to a shared concurrent bag. Flush later writes
 * those rows to that path, and DumpTable writes a per-address method table to the same path plus
 * ".table". All three share one lazily built array of method start addresses, sorted ascending.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Cpp2IL.Core.Extensions;
using Cpp2IL.Core.Graphs;
using Cpp2IL.Core.ISIL;
using Cpp2IL.Core.Model.Contexts;

namespace Cpp2IL.Core.Analysis;

/// <summary>
/// A diagnostic probe. Records, for every literal direct call in the program, whether its target
/// is a key function, whether it maps to recovered methods, and the nearest function starts around it.
/// Enable by setting CPP2IL_CALLTARGET_PROBE to an output path.
/// </summary>
public static class CallTargetProbe
{
	private static readonly string? OutputPath = Environment.GetEnvironmentVariable("CPP2IL_CALLTARGET_PROBE");
	private static readonly ConcurrentBag<string> Rows = new();

	public static bool Enabled => OutputPath is not null;

	private static readonly object SortLock = new();
	/// <summary>
	/// Built from the app given to the first SortedAddresses call and reused afterwards, whatever
	/// app later calls pass.
	/// </summary>
	private static ulong[]? _sortedAddresses;

	private static ulong[] SortedAddresses(ApplicationAnalysisContext app)
	{
		// Unlocked fast path; the lock only guards the first build, and the re-check inside it
		// stops concurrent Record calls from each building the array.
		if (_sortedAddresses is not null)
			return _sortedAddresses;
		// Zero addresses are left out, which lets 0 serve as the "no neighbour" value in Record.
		lock (SortLock)
			return _sortedAddresses ??= app.MethodsByAddress.Keys.Where(k => k != 0).OrderBy(k => k).ToArray();
	}

	public static void Record(MethodAnalysisContext method)
	{
		if (OutputPath is null)
			return;
		var cfg = method.ControlFlowGraph;
		if (cfg is null)
			return;

		var app = method.AppContext;
		var sorted = SortedAddresses(app);

		var keyFns = app.GetOrCreateKeyFunctionAddresses();

		foreach (var i in cfg.Instructions)
		{
			if (!i.IsCall || i.Operands.Count == 0 || !i.Operands[0].IsNumeric())
				continue;
			var target = (ulong)i.Operands[0];
			if (target == 0)
				continue;

			string classification;
			if (keyFns.IsKeyFunctionAddress(target))
				classification = "keyfunction";
			else if (app.MethodsByAddress.TryGetValue(target, out var owners))
				classification = owners.Count switch
				{
					0 => "mapped-empty",
					1 => "mapped-single",
					_ => "mapped-ambiguous",
				};
			else
				classification = "unmapped";

			// The nearest function start strictly before the target, and the span between.
			var idx = Array.BinarySearch(sorted, target);
			// An exact hit keeps its index, so before is the previous start and after is the
			// target itself with delta 0, while a miss gives the insertion point. Example: with
			// starts 0x100 and 0x200, target 0x180 gives ~1, so idx is 1, before is 0x100 and
			// after is 0x200, each 128 away; deltas print in decimal, the target in hex.
			if (idx < 0) idx = ~idx;
			var before = idx > 0 ? sorted[idx - 1] : 0UL;
			var after = idx < sorted.Length ? sorted[idx] : 0UL;

			Rows.Add(string.Join("\t",
				classification, target.ToString("X"),
				Describe(app, before),
				before == 0 ? "-" : (target - before).ToString(),
				Describe(app, after),
				after == 0 ? "-" : (after - target).ToString(),
				InteriorOf(app, before, target),
				(method.DeclaringType?.Name ?? "-") + "::" + method.Name,
				method.DeclaringType?.DeclaringAssembly?.Name ?? "-"));
		}
	}

	private static string Describe(ApplicationAnalysisContext app, ulong address)
	{
		if (address == 0 || !app.MethodsByAddress.TryGetValue(address, out var owners) || owners.Count == 0)
			return "-";
		// Gives concrete if every owner is a ConcreteGenericMethodAnalysisContext, plain if none
		// is, and mixed otherwise.
		var concrete = owners.Count(m => m is ConcreteGenericMethodAnalysisContext);
		if (concrete == owners.Count)
			return "concrete";
		return concrete == 0 ? "plain" : "mixed";
	}

	private static string InteriorOf(ApplicationAnalysisContext app, ulong before, ulong target)
	{
		if (before == 0 || !app.MethodsByAddress.TryGetValue(before, out var owners) || owners.Count == 0)
			return "-";
		try
		{
			// Only the first owner's byte length is used: a target inside [before, before +
			// length) is interior, and one past it is a gap. A failing RawBytes read yields "-".
			var length = (ulong)owners[0].RawBytes.Length;
			return length > 0 && target < before + length ? "interior" : "gap";
		}
		catch
		{
			return "-";
		}
	}

	/// <summary>Writes every recovered method's address, byte length, overload count and kind.</summary>
	public static void DumpTable(ApplicationAnalysisContext app)
	{
		if (OutputPath is null)
			return;
		using var writer = new StreamWriter(OutputPath + ".table");
		foreach (var address in SortedAddresses(app))
		{
			var owners = app.MethodsByAddress[address];
			if (owners.Count == 0)
				continue;
			int length;
			try
			{
				length = owners[0].RawBytes.Length;
			}
			catch
			{
				length = -1;
			}

			writer.WriteLine(string.Join("\t",
				address.ToString("X"), length.ToString(), owners.Count.ToString(),
				owners[0] is ConcreteGenericMethodAnalysisContext ? "concrete" : "plain",
				owners[0].FullName));
		}
	}

	public static void Flush()
	{
		if (OutputPath is null)
			return;
		using var writer = new StreamWriter(OutputPath);
		writer.WriteLine("kind\ttarget\tbeforeKind\tbeforeDelta\tafterKind\tafterDelta\tinterior\tcaller\tassembly");
		// Ordinal sorting makes the file independent of the order in which concurrent Record calls
		// added rows.
		foreach (var row in Rows.OrderBy(r => r, StringComparer.Ordinal))
			writer.WriteLine(row);
	}
}
