using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Northwoods.Go.Models
{
	/// <summary>
	/// A read-only model holds no data and reports an error if programs attempt to modify it.
	/// </summary>
	[Undocumented]
	sealed class ReadOnlyModel : IInternalModel
	{
    /// <summary>
    /// One shared instance, created on first use. Lazy's default mode creates it only once, even
    /// across threads.
    /// </summary>
    static readonly Lazy<ReadOnlyModel> _Lazy = new Lazy<ReadOnlyModel>(() => new ReadOnlyModel());
    public static ReadOnlyModel Instance { get => _Lazy.Value; }

    /// <summary>
    /// Registers itself with its own UndoManager, so UndoManager is never null and
    /// CallChangedListeners always has a manager to notify.
    /// </summary>
    private ReadOnlyModel() {
      _UndoManager = new UndoManager();
      _UndoManager.AddModel(this);
    }

    #region Properties

    /// <summary>
    /// Gets or sets the optional name for this model, empty by default.
    /// </summary>
    /// <remarks>
    /// This is always empty.
    /// </remarks>
    public string Name {
			get => "";
      // Every setter here reports through Trace.Error and stores nothing, so each getter keeps
      // returning its fixed value.
      set => Trace.Error("Set Diagram.Model to a model.");
    }

    /// <summary>
    /// Gets or sets whether this model is read-only.
    /// </summary>
    /// <remarks>
    /// This is always true.
    /// </remarks>
    public bool IsReadOnly {
			get => true;
      set => Trace.Error("Set Diagram.Model to a model.");
    }

		/// <summary>
		/// Gets or sets any data object that is shared among all <see cref="NodeData"/> objects.
		/// </summary>
		/// <remarks>
		/// This is always null.
		/// </remarks>
		public object? SharedData {
			get => null;
      set => Trace.Error("Set Diagram.Model to a model.");
		}

    UndoManager _UndoManager;
    /// <summary>
    /// Get or set the <see cref="Models.UndoManager"/> associated with this model.
    /// </summary>
    public UndoManager UndoManager {
			get => _UndoManager;
      set => Trace.Error("Set Diagram.Model to a model.");
		}

		/// <summary>
		/// This is the only writable state apart from Changed subscribers. It decides whether
		/// CallChangedListeners passes changes to the UndoManager.
		/// </summary>
		bool _SkipsUndoManager = false;
		/// <summary>
		/// Gets or sets whether or not this model will notify the <see cref="Models.UndoManager"/>
    /// of transactions by calling various Handle... methods on this UndoManager.
    /// </summary>
		/// <remarks>
		/// By default this property is false.
		/// </remarks>
		public bool SkipsUndoManager {
			get => _SkipsUndoManager;
			set {
				if (_SkipsUndoManager != value) {
					_SkipsUndoManager = value;
				}
			}
		}

    /// <summary>
    /// Gets or sets the collection of data objects to be represented as nodes by the Diagram.
    /// </summary>
    /// <remarks>
    /// This is always empty.
    /// </remarks>
    public IEnumerable<object> NodeDataSource {
			// A fresh empty sequence, never null, so callers can enumerate it without a check.
			get => Enumerable.Empty<object>();
      set => Trace.Error("Set Diagram.Model to a model.");
		}

		/// <summary>
		/// Gets or sets the name of the node data's property that should be used to hold its key.
		/// </summary>
		/// <remarks>
    /// This is always "Key".
		/// </remarks>
		public string NodeKeyProperty {
			// Fixed to "Key", even though lookups by key throw below.
			get => "Key";
      set => Trace.Error("Set Diagram.Model to a model.");
		}

    /// <summary>
    /// A string that names the format of the external JSON, set by the JSON serialization.
    /// A reader can use this before parsing the node and link data.
    /// </summary>
    /// <remarks>
    /// This always read-only and is always empty.
    /// </remarks>
    public string DataFormat {
			get => "";
			set => Trace.Error("Set Diagram.Model to a model.");
		}

		/// <summary>
		/// Gets or sets an action that is called after copying an object and keeping track of it in a dictionary.
		/// </summary>
		/// <remarks>
		/// This will always return null.
		/// </remarks>
		/// <value>
		/// The first argument is a <c>Dictionary&lt;object, object&gt;</c> mapping from old object to new copied object,
		/// the next argument is the <see cref="IModel"></see> for the "original" diagram or part collection from
		/// which the objects were copied, and the last argument is the <see cref="IModel"></see> of the "target"-to-be diagram
		/// or other part collection into which the copies will be added.
		/// The default value is null.
		/// </value>
		public Action<IDictionary<object, object>, IModel, IModel>? AfterCopyFunction {
			get => null;
      set => Trace.Error("Set Diagram.Model to a model.");
		}

		/// <summary>
		/// Subscribing is allowed, unlike other changes; handlers run from CallChangedListeners.
		/// </summary>
		public event EventHandler<ChangedEvent>? Changed {
			add { _ChangedEvent += value; }
			remove { _ChangedEvent -= value; }
		}
		private EventHandler<ChangedEvent>? _ChangedEvent;
    #endregion Properties

		#region Change = ChangeEvent = History = LogEvent

    /// <summary>
    /// Every data, transaction and serialization member throws through Trace.Error. This includes
    /// queries such as ContainsNodeData and FindNodeDataForKey, so this model can't stand in for an
    /// empty model in lookups.
    /// </summary>
    public void AddNodeData(object nodedata) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void ApplyIncrementalJson(string s) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

		/// <summary>
		/// This is the one mutator that succeeds: it only clears the undo history, since there is
		/// no data to clear.
		/// </summary>
		public void Clear() {
			UndoManager.Clear();
		}

    public void Commit(Action<IModel> func, string tname = "") {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

		public bool CommitTransaction(string tname) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public bool ContainsNodeData(object nodedata) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public object CopyNodeData(object nodedata) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public object? FindNodeDataForKey(object key) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public string GetCategoryForNodeData(object nodedata) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public object? GetKeyForNodeData(object nodedata) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void SetKeyForNodeData(object nodedata, object key) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void InsertListItem(IList list, int idx, object val) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void RemoveListItem(IList list, int idx = -1) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void RemoveNodeData(object nodedata) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public bool RollbackTransaction() {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void SetCategoryForNodeData(object nodedata, string cat) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void Set(object data, string propname, object? val) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public bool StartTransaction(string tname) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    /// <summary>
    /// ToJson throws too, rather than returning an empty document.
    /// </summary>
    public string ToJson() {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public string ToIncrementalJson(ChangedEvent? e) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void DoAddNodeData(object nodedata, bool addtoarray) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void DoRemoveNodeData(object nodedata, bool removefromarray) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void ChangeState(ChangedEvent e, bool undo) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void DelayReference(object key, object data) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public void ForgetDelayedReference(object key, object? data = null) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    public HashSet<object> FindDelayedReferences(object key) {
			throw Trace.Error(new InvalidOperationException("Set Diagram.Model to a model."));
		}

    #endregion Change = ChangeEvent = History = LogEvent

    /// <summary>
    /// The UndoManager sees each change before Changed subscribers do, and is skipped entirely
    /// while SkipsUndoManager is true.
    /// </summary>
    public void CallChangedListeners(ChangedEvent e) {
      if (!SkipsUndoManager) this.UndoManager.HandleChanged(e);
			this._ChangedEvent?.Invoke(this, e);
		}
  }

	/// <summary>
	/// A Transaction is a collection of one or more background model changes
	/// recorded as <see cref="ChangedEvent"/>s that are treated as a single
	/// unit of work and hopefully, though not required, a single undo operation.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Don't create instances of this class directly.
	/// Start a transaction explicitly with <see cref="UndoManager.StartTransaction"/> and then commit the changes
	/// down to the transaction with <see cref="UndoManager.CommitTransaction"/>.
	/// </para>
	/// </remarks>
	public class Transaction
  {
    /// <summary>
    /// Entries are null only while Optimize is compacting; the loops below skip null entries
    /// anyway.
    /// </summary>
    internal List<ChangedEvent> _Changes;
    private string _Name;

    /// <summary>
    /// Create an incomplete transaction with no changes and no name.
    /// </summary>
    public Transaction() {
			// Starts incomplete, so Undo, Redo and Optimize do nothing until IsComplete is set.
			_Changes = new List<ChangedEvent>();
			_Name = "";
			this.IsComplete = false;
		}

    /// <summary>
    /// Gives the name, the change count, and ", incomplete" when not complete. A positive details
    /// value adds each change on its own line.
    /// </summary>
    internal string ToString(double? details = null) {
			string str = "Transaction: " + this.Name + " " + Changes.Count + ((IsComplete) ? "" : ", incomplete");
			if (details != null && details > 0) {
				for (int i = 0, n = Changes.Count; i < n; i++) {
					ChangedEvent? e = Changes[i];
					if (e != null) str += "\n  " + e.ToString();
				}
			}
			return str;
		}

    /// <summary>
    /// Remove all of the changes in this transaction.
    /// </summary>
    /// <remarks>
    /// Iterate backward calling "Clear" on each event in the transaction,
    /// since local data may be used when calling "Clear" on each,
    /// and then clear the list of events.
    /// </remarks>
    public void Clear() {
			var list = _Changes;
			for (int i = list.Count - 1; i >= 0; i--) {
				ChangedEvent? ce = list[i];
				if (ce != null) ce.Clear();
			}
			list.Clear();
		}

    /// <summary>
    /// Determine whether this transaction is able to be undone.
    /// </summary>
		/// <remarks>
		/// True if the transaction is complete.
		/// </remarks>
		/// <returns>this returns true if this Transaction can be undone.</returns>
		public bool CanUndo() {
			// Undo and redo availability both mirror IsComplete only; undoing an empty complete
			// transaction does nothing.
			return this.IsComplete;
		}

    /// <summary>
    /// Undo all the changes that this transaction recorded,
    /// </summary>
    /// <remarks>
    /// <para>
    /// Iterate backward calling the <see cref="ChangedEvent.Undo"/> method on each event in the transaction,
    /// since local data needs to be restored correctly.
    /// No events are removed from the transaction.
    /// </para>
    /// <para>
    /// You should only call this if <see cref="CanUndo()"/> returns true.
    /// </para>
    /// </remarks>
    public void Undo() {
			// Changes A then B are undone as B then A.
			if (!CanUndo()) return;
			for (int i = Changes.Count - 1; i >= 0; i--) {
				ChangedEvent? e = Changes[i];
				if (e != null) e.Undo();
			}
		}

    /// <summary>
    /// Determine whether this transaction is able to be redone.
    /// </summary>
		/// <remarks>
		/// True if the transaction is complete.
		/// </remarks>
		/// <returns>this returns true if this Transaction can be redone.</returns>
		public bool CanRedo() {
			return this.IsComplete;
		}

    /// <summary>
    /// Redo all the changes that this transaction recorded.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Iterate ahead calling the <see cref="ChangedEvent.Redo"/> method on each event in the transaction.
    /// </para>
    /// <para>
    /// You should only call this if <see cref="CanRedo()"/> returns true.
    /// </para>
    /// </remarks>
    public void Redo() {
			if (!CanRedo()) return;
			// Forward order replays the changes as they were recorded.
			for (int i = 0, n = Changes.Count; i < n; i++) {
				ChangedEvent? e = Changes[i];
				if (e != null) e.Redo();
			}
		}

    /// <summary>
    /// Rollback to the given start index of this transaction, for partially rolling back a transaction.
    /// </summary>
    /// <remarks>
    /// Iterate backward undoing the changes done to the model,
    /// removing the <see cref="ChangedEvent"/> from this transaction.
    /// </remarks>
    internal void RollbackTo(int start) {
			// Undoes and removes entries from the end down to start, inclusive. With 5 changes and
			// start 2, changes 0 and 1 remain. A start at or beyond Count changes nothing; start 0
			// empties the list.
			var list = _Changes;
			for (int i = list.Count - 1; i >= start; i--) {
				ChangedEvent? e = list[i];
				if (e != null) e.Undo();
				list.RemoveAt(i);
			}
		}

		/// <summary>
		/// Remove the intermediate Property events, keeping the first and the last one per property per object.
		/// </summary>
		/// <remarks>
		/// This does nothing unless the transaction is complete.
		/// </remarks>
		public void Optimize() {
			if (!IsComplete) return;
			var changes = _Changes;

			// first record all of the last Property change
			var latestmap = new Dictionary<object, Dictionary<object, int>>();
			for (int i = 0; i < changes.Count; i++) {
				ChangedEvent? ce = changes[i];
				if (ce != null && ce.Change == ChangeType.Property && ce.Object != null) {
					if (!latestmap.TryGetValue(ce.Object, out Dictionary<object, int>? table)) {
						table = new Dictionary<object, int>();
						latestmap[ce.Object] = table;
					}
					// remember the last Property change
					if (!table.TryGetValue(ce.PropertyName!, out int idx)) {  // iff TryGetVal fails, sets idx to 0
						table[ce.PropertyName!] = -1;  // first time, initialize to -1, can't use 0
					} else {
						// The first occurrence is stored as -1, so it is never nulled; each later
						// occurrence nulls the one before it. Changes to one property at indices
						// 2, 5, 7 and 9 keep 2 and 9 and drop 5 and 7.
						if (idx > 0) changes[idx] = null!;
						table[ce.PropertyName!] = i;
					}
				}
			}

			// then remove those entries from the transaction, leaving null
			var last = 0;
			for (int i = 0; i < changes.Count; i++) {
				ChangedEvent? ce = changes[i];
				if (ce != null) {
					if (i > last) changes[last] = ce;
					last++;
				}
			}
			while (changes.Count > last) changes.RemoveAt(changes.Count - 1);
		}

    /// <summary>
    /// Gets the collection of <see cref="ChangedEvent"/>s recorded by this transaction.
    /// </summary>
    public IReadOnlyList<ChangedEvent> Changes { get => this._Changes; }

    /// <summary>
    /// Gets or sets an optional name for this transaction.
    /// </summary>
    public string Name { get => this._Name; set => this._Name = value; }

    /// <summary>
    /// Gets or sets whether or not this transaction is ready to be undone and redone.
    /// </summary>
    /// <remarks>
    /// Normally you should call this at the end of the transaction,
    /// usually inside a try-finally statement after calling <see cref="UndoManager.StartTransaction()"/>.
    /// </remarks>
    public bool IsComplete { get; set; }

  } // end Transaction
}
