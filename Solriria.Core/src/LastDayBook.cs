using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Solriria.Core;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LastDayFile))]
internal sealed partial class LastDayJson : JsonSerializerContext
{
}

/// <summary>
/// The row list plus the flag that travels with it: [dirty] is what has
/// to be written out. It tracks the row list and nothing else.
/// </summary>
public sealed class LastDayBook
{
	private readonly object gate = new();

	private List<LastDayRow> rows = new();

	private bool dirty;

	/// <summary>
	/// This is a copy, so callers can enumerate it without holding the lock.
	/// </summary>
	public IReadOnlyList<LastDayRow> Rows { get { lock (gate) return rows.ToArray(); } }

	public bool Unsaved { get { lock (gate) return dirty; } }

	public Change Add(LastDayRow row, DateTimeOffset now)
	{
		lock (gate)
		{
			var before = rows;
			var next = LastDayRules.Adding(before, row, now);
			// The same rows in the same order count as no change and leave the flag as it is.
			if (next.SequenceEqual(before)) return new(false, false);
			rows = next;
			return new(true, Mark());
		}
	}

	public Change Prune(DateTimeOffset now)
	{
		lock (gate)
		{
			var before = rows;
			var next = LastDayRules.Prune(before, now);
			if (next.SequenceEqual(before)) return new(false, false);
			rows = next;
			return new(true, Mark());
		}
	}

	/// <summary>
	/// Prunes away what the day has taken from under the entries and,
	/// if anything has been left to keep, returns that as JSON for the
	/// caller to write off to the side — the write itself happens wherever
	/// the lock can never be waited on.
	///
	/// The flag is lowered as the JSON is taken; a failed write puts it
	/// back through Failed, so the next write is not lost with it.
	/// </summary>
	public byte[]? TakeSave(DateTimeOffset now)
	{
		lock (gate)
		{
			// Null means nothing is pending, so no write is needed.
			if (!dirty) return null;

			// An entry whose day was handed back while the app was up has to
			// be gone from what is written out just as it is gone from the
			// screen — left to be taken off the next time it comes up, it would
			// reappear there and only then.
			rows = LastDayRules.Prune(rows, now);
			dirty = false;
			return LastDayRules.ToJson(rows);
		}
	}

	/// <summary>
	/// Puts the flag back after a write that did not reach the disk. Returns
	/// whether it was down a moment ago, so the caller knows whether there
	/// is anything to go and check on.
	/// </summary>
	public bool Failed() { lock (gate) return Mark(); }

	public bool Load(byte[] json, DateTimeOffset now)
	{
		lock (gate)
		{
			var read = LastDayRules.FromJson(json);
			rows = LastDayRules.Prune(read, now);
			// Lowered first so that the Mark below returns true when the prune dropped rows that
			// are still on disk.
			dirty = false;

			// What is read back here is what the disk already holds, so a
			// load has nothing to write out… unless there is more of it than
			// the prune left, and what has just lapsed has to be off the disk
			// as well as out of the list.
			return rows.Count != read.Count && Mark();
		}
	}

	/// <summary>
	/// Empties the list and lowers the flag, for when there is no list to
	/// find (no file in the first place, or one the reader would not take).
	/// </summary>
	public void Clear()
	{
		lock (gate) { rows = new(); dirty = false; }
	}

	public DateTimeOffset? ExpiryWake(DateTimeOffset now) { lock (gate) return LastDayRules.ExpiryWake(rows, now); }

	/// <summary>
	/// Returns true only on the clean-to-dirty step, so of several changes before one save only the
	/// first asks the caller to arm a save.
	/// </summary>
	private bool Mark()
	{
		if (dirty) return false;
		dirty = true;
		return true;
	}

	/// <summary>
	/// ArmSave is true only when this change raised the flag.
	/// </summary>
	public readonly record struct Change(bool Changed, bool ArmSave);
}
