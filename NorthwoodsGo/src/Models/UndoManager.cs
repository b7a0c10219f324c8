using System.Collections.Generic;

namespace Northwoods.Go.Models
{
    /// <summary>
    /// An object implementing <see cref="UndoManager"/> is available via the <see cref="Diagram.UndoManager">Diagram.UndoManager</see> property.
    /// An UndoManager manages a collection of <see cref="Transaction"/>s.
    /// </summary>
    /// <category>Model</category>
    public class UndoManager
    {
        /// <summary>
        /// This initializes a few properties.
        /// </summary>
        public UndoManager()
        {
            _Models = new HashSet<IModel>();
            _IsEnabled = false;
            _History = new List<Transaction>();
            // -1 means there is nothing to undo; the first committed transaction makes it 0.
            HistoryIndex = -1;
            MaxHistoryLength = 999;
            IsUndoingRedoing = false;
            CurrentTransaction = null;
            TransactionLevel = 0;
            _ChecksTransactionLevel = false;
            _NestedTransactionNames = new List<string>();
            _NestedTransactionStarts = new List<int>();
            _FirstTransaction = true;
            _IsPendingClear = false;
            _IsPendingUnmodified = false;
            _IsJustDiscarded = false;
            _IsInternalTransaction = false;
        }


        internal string ToString(double? details = null)
        {
            // Format is "index<count<=max[names]", for example "UndoManager 1<2<=999[Move]".
            var s = "UndoManager " + HistoryIndex.ToString() + "<" + History.Count.ToString() + "<=" + MaxHistoryLength.ToString();
            s += "[";
            var n = NestedTransactionNames.Count;
            for (var i = 0; i < n; i++)
            {
                if (i > 0) s += " ";
                s += NestedTransactionNames[i];
            }
            s += "]";
            if (details > 0)
            {
                n = History.Count;
                for (var i = 0; i < n; i++)
                {
                    s += "\n " + History[i].ToString(details - 1);
                }
            }
            return s;
        }

        /// <summary>
        /// Remove the transactions and undoable changes remembered by this object, and clear its history state.
        /// </summary>
        /// <remarks>
        /// This operation performs <see cref="Transaction.Clear"/> operations on all transactions remembered by this object.
        /// This is an extreme operation that cannot be undone.
        /// You may wish to clear the history after a diagram has been loaded to reset the recording of modifications
        /// instead of creating a new <see cref="Diagram"/>.
        /// </remarks>
        public void Clear()
        {
            var his = _History;
            // Every transaction is cleared, newest first, before the list is emptied. Nesting
            // state is reset too, so calling this inside a transaction abandons it.
            for (var i = his.Count - 1; i >= 0; i--)
            {
                // clear out old transaction first
                var t = his[i];
                if (t != null)
                {
                    t.Clear();
                }
            }
            his.Clear();
            HistoryIndex = -1;
            IsUndoingRedoing = false;
            CurrentTransaction = null;
            TransactionLevel = 0;
            _NestedTransactionNames.Clear();
            _NestedTransactionStarts.Clear();
            _IsPendingClear = false;
            _IsPendingUnmodified = false;
            _IsJustDiscarded = false;
            _IsInternalTransaction = false;
        }


        /// <summary>
        /// This internal method is used to copy some UndoManager properties when the model is replaced in a <see cref="Diagram"/>.
        /// </summary>
        [Undocumented]
        public void CopyProperties(UndoManager old)
        {
            // Only the settings are carried over, never the history, nesting state or models.
            IsEnabled = old.IsEnabled;
            MaxHistoryLength = old.MaxHistoryLength;
            ChecksTransactionLevel = old.ChecksTransactionLevel;
        }


        private HashSet<IModel> _Models;

        /// <summary>
        /// Add a <see cref="Model"/> to be tracked by this UndoManager.
        /// </summary>
        /// <remarks>
        /// This UndoManager will receive ChangedEvents from the Model if you have set
        /// the <see cref="Diagram.UndoManager">Diagram.UndoManager</see> property,
        /// but in that case you should make sure that the
        /// <see cref="Model.UndoManager">Model.UndoManager</see> property
        /// is set for all models in your diagram.
        /// </remarks>
        public void AddModel(IModel model)
        {
            // A HashSet is used, so adding the same model twice has no effect.
            _Models.Add(model);
        }
        /// <summary>
        /// Remove a <see cref="Model"/> from being tracked by this UndoManager.
        /// </summary>
        public void RemoveModel(IModel model)
        {
            _Models.Remove(model);
        }
        /// <summary>
        /// Gets an enumeration of all of the models known the the UndoManager.
        /// </summary>
        public IEnumerable<IModel> Models
        {
            get { return _Models; }
        }


        private bool _IsEnabled;

        /// <summary>
        /// Gets or sets whether or not transactions and undo are enabled.
        /// </summary>
        /// <value>The default value is false.</value>
        public bool IsEnabled
        {
            get { return _IsEnabled; }
            set { _IsEnabled = value; }
        }


        /// <summary>
        /// Start a transaction.
        /// </summary>
        /// <param name="tname">The name of the transaction to start, which can be sent with the "CommittedTransaction" <see cref="ChangedEvent"/> if the transaction is committed.
        /// This value can also appear later in <see cref="Transaction.Name"/>,
        /// and in the <see cref="ChangedEvent.OldValue"/> of "StartedTransaction", "CommittingTransaction", "CommittedTransaction", and "RolledBackTransaction" <see cref="ChangedEvent"/>s.
        /// If it's null or omitted it is set to an empty string.</param>
        /// <returns><c>true</c> if this starts a new top-level transaction.</returns>
        /// <remarks>
        /// <para>
        /// The work done clicking or typing in the diagram is implicitly done within a transaction.
        /// But when you programmatically change the diagram or model outside of user event handlers,
        /// you should only change the model within a transaction:
        /// this allows an undo or redo to undo the change back to the state at the beginning of a transaction.
        /// </para>
        /// <para>
        /// You must call <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> for every call to <c>StartTransaction</c>.
        /// This does nothing and returns false while undoing or redoing.
        /// </para>
        /// </remarks>
        public bool StartTransaction(string tname = null)
        {
            if (tname == null) tname = "";
            if (IsUndoingRedoing) return false;
            // On the very first call only, the level is raised by one around
            // StartingFirstTransaction, so listeners see a transaction in progress. It is then
            // lowered again without going below zero.
            if (_FirstTransaction)
            {  // Diagram creation includes removal of clear and unmodified changes
                _FirstTransaction = false;
                TransactionLevel++;
                if (!IsInternalTransaction) _RaiseChanged("StartingFirstTransaction", tname, CurrentTransaction);
                if (TransactionLevel > 0) TransactionLevel--;
            }
            if (IsEnabled)
            {
                _NestedTransactionNames.Add(tname);
                // With no current transaction the start index is 0, because HandleChanged creates
                // the Transaction lazily on the first recorded change.
                if (CurrentTransaction == null)
                {
                    _NestedTransactionStarts.Add(0);
                }
                else
                {
                    _NestedTransactionStarts.Add(CurrentTransaction.Changes.Count);
                }
            }
            TransactionLevel++;
            // True only for the 0 to 1 step, and StartedTransaction is raised only then, not for
            // nested starts.
            bool top = TransactionLevel == 1;
            if (top && !IsInternalTransaction) _RaiseChanged("StartedTransaction", tname, CurrentTransaction);
            return top;
        }

        /// <summary>
        /// Commit a transaction, with a name that will override the name it was already given in <see cref="StartTransaction">StartTransaction</see>.
        /// </summary>
        /// <param name="tname"> The new name of the transaction, which can be sent with the "CommittedTransaction" <see cref="ChangedEvent"/> if the transaction is committed.
        /// If it's empty or omitted the name given in <see cref="StartTransaction"/> is used.</param>
        /// <returns>True if this commits the whole transaction.</returns>
        /// <remarks>
        /// You must call <c>CommitTransaction</c> for every call to <see cref="StartTransaction"/>,
        /// though you may call <c>CommitTransaction</c> many times for one <see cref="StartTransaction"/>.
        /// <para>
        /// If the transaction thus committed is the top-level transaction,
        /// this will place the current transaction in the history.
        /// </para>
        /// <para>
        /// If the transaction thus committed is the top-level transaction,
        /// this will cause a "CommittedTransaction" <see cref="ChangedEvent"/>, sent to listeners.
        /// </para>
        /// <para>
        /// If <see cref="IsEnabled"/> is false, this method will not remember the transaction or any changes in it.
        /// </para>
        /// </remarks>
        public bool CommitTransaction(string tname = "")
        {
            return _EndTransaction(true, tname);
        }

        /// <summary>
        /// Rollback a transaction, undoing all of the changes that were done in this transaction.
        /// </summary>
        /// <returns>True if this rolls back the whole transaction.</returns>
        /// <remarks>
        /// <para>
        /// If rolling back a whole transaction, this does not remember anything in the <see cref="Transaction"/> or the UndoManager <see cref="History"/>.
        /// </para>
        /// <para>
        /// You must call <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> for every call to <see cref="StartTransaction"/>,
        /// though you may call these methods many times for one <c>StartTransaction</c>.
        /// If the transaction thus rolled back is the top-level transaction,
        /// this will not cause a "CommittedTransaction" <see cref="ChangedEvent"/> to be sent to listeners.
        /// </para>
        /// </remarks>
        public bool RollbackTransaction()
        {
            return _EndTransaction(false, "");
        }

        private bool _EndTransaction(bool commit, string tname)
        {
            if (IsUndoingRedoing) return false;
            if (ChecksTransactionLevel && TransactionLevel < 1)
            {
                Trace.Debug("Ending transaction without having started a transaction: " + tname);
            }
            // top is computed before the level is decremented, so only the end matching the
            // outermost start completes the transaction. An extra end at level 0 leaves the level
            // at 0 and returns false.
            bool top = TransactionLevel == 1;
            Transaction t = CurrentTransaction;  // don't ask commit/rollback to start a new Transaction
            // CommittingTransaction is raised while the level is still 1, so its listeners still
            // run inside the transaction.
            if (top && commit && !IsInternalTransaction) _RaiseChanged("CommittingTransaction", tname, t);
            int rollbacksize = 0;
            if (TransactionLevel > 0)
            {
                TransactionLevel--;
                if (IsEnabled)
                {
                    var ns = _NestedTransactionNames.Count;
                    if (ns > 0)
                    {
                        // An empty commit name takes the outermost transaction's name (index 0),
                        // while the entry removed is always the innermost (last) one.
                        if (tname == "") tname = _NestedTransactionNames[0];
                        _NestedTransactionNames.RemoveAt(ns - 1);
                    }
                    var ss = _NestedTransactionStarts.Count;
                    if (ss > 0)
                    {
                        // This is the change count recorded by the matching StartTransaction. A
                        // nested rollback trims the current transaction back to it and keeps the
                        // outer transaction's earlier changes.
                        rollbacksize = _NestedTransactionStarts[ss - 1];
                        _NestedTransactionStarts.RemoveAt(ss - 1);
                    }
                }
            }
            if (top)  // transaction complete or rolled back
            {
                if (commit)
                {
                    // reset this flag now that we've committed a transaction
                    _IsJustDiscarded = false;
                    if (t == null && tname != "")
                    {
                        t = CurrentTransaction;
                    }
                    if (IsEnabled && t != null)
                    {
                        if (!t.IsComplete)
                        {  // ignore doCompletedAction
                            t.IsComplete = true;
                            t.Name = tname;
                        }
                        var his = _History;
                        // First, remove "redo" transactions
                        for (var i = his.Count - 1; i > HistoryIndex; i--)
                        {
                            var ht = his[i];
                            if (ht != null)
                            {
                                ht.Clear();
                            }
                            his.RemoveAt(i);
                            _IsJustDiscarded = true;
                        }
                        // Trimming rule: zero empties the history, a negative value means no
                        // limit, and otherwise at most one oldest entry is dropped before the
                        // append. Example with max 3, history [A,B,C] and HistoryIndex 2: A is
                        // dropped leaving [B,C] at index 1, then D is appended giving [B,C,D] at
                        // index 2.
                        var max = MaxHistoryLength;
                        if (max >= 0)
                        {
                            if (max == 0)
                            {  // always clear all history
                                his.Clear();
                            }
                            else if (his.Count >= max)
                            {
                                var ht = his[0];
                                if (ht != null)
                                {
                                    ht.Clear();
                                }
                                his.RemoveAt(0);
                                HistoryIndex--;
                            }
                        }
                        if (max != 0)
                        {  // don't do a step if history size is zero
                            if (his.Count == 0 || his[his.Count - 1] != t)
                            {  // don't add the same transaction a second time in a row
                                his.Add(t);
                                HistoryIndex++;
                            }
                        }
                    }
                    if (!IsInternalTransaction) _RaiseChanged("CommittedTransaction", tname, t);
                }
                else
                {  // rollback
                    // While this flag is set, HandleChanged ignores the changes produced by
                    // undoing t, and StartTransaction and _EndTransaction return false at once.
                    // The finally block resets it and raises RolledBackTransaction even if Undo
                    // throws; the exception itself still propagates.
                    IsUndoingRedoing = true;  // prevent recording of rolled-back changes
                    try
                    {
                        if (IsEnabled && t != null)
                        {
                            t.IsComplete = true;
                            t.Undo();
                        }
                    }
                    finally
                    {
                        if (!IsInternalTransaction) _RaiseChanged("RolledBackTransaction", tname, t);
                        IsUndoingRedoing = false;
                    }
                    if (t != null)
                        t.Clear();
                }
                // After a top-level end the next recorded change starts a fresh Transaction. A
                // Clear requested during the transaction runs only now that none is open.
                CurrentTransaction = null;
                if (IsPendingClear) Clear();
                IsPendingClear = false;
                IsPendingUnmodified = false;
                return true;
            }
            else if (IsEnabled && !commit)
            {  // rollback
                // Start indexes are recorded only while IsEnabled, so a nested rollback with undo
                // disabled leaves the changes as they are.
                if (t != null)
                    t.RollbackTo(rollbacksize);
            }
            return false;
        }

        internal void TemporarilyChangeTransactionLevel(int n)
        {
            // The level is clamped so it never goes below zero.
            TransactionLevel += n;
            if (TransactionLevel < 0)
                TransactionLevel = 0;
        }


        /// <summary>
        /// Gets or sets the limit on the number of <see cref="Transaction"/>s recorded in the <see cref="History"/>. 
        /// </summary>
        /// <value>The default limit is 999. Backups are possible until there are no more finished transactions.
        /// If you set this to a negative value there will be no limit, which can use a lot of memory.
        /// The value zero clears the history after each transaction is committed.</value>
        public int MaxHistoryLength { get; set; }

        /// <summary>
        /// Gets a reference to the Transaction that will be undone next
        /// or null if there are no further Transactions to undo.
        /// </summary>
        public Transaction TransactionToUndo
        {
            get
            {
                if (HistoryIndex >= 0 && HistoryIndex <= History.Count - 1)
                {
                    return History[HistoryIndex];
                }
                return null;
            }
        }


        /// <summary>
        /// Returns true if undo is enabled, no transaction is in progress,
        /// and the <see cref="TransactionToUndo"/> exists and <see cref="Transaction.CanUndo"/>.
        /// </summary>
        public bool CanUndo()
        {
            // No undo or redo while any transaction is open, so history cannot move under a
            // transaction in progress.
            if (!IsEnabled) return false;
            if (TransactionLevel > 0) return false;
            var trans = TransactionToUndo;
            if (trans != null && trans.CanUndo()) return true;
            return false;
        }


        /// <summary>
        /// Gets a reference to the Transaction that will be redone next
        /// or null if that does not exist.
        /// </summary>
        public Transaction TransactionToRedo
        {
            get
            {
                // With HistoryIndex -1 and two entries this returns History[0]; with an empty
                // history, -1 < -1 is false and it returns null.
                if (HistoryIndex < History.Count - 1)
                {
                    return History[HistoryIndex + 1];
                }
                return null;
            }
        }


        /// <summary>
        /// Returns true if undo is enabled, no transaction is in progress,
        /// and the <see cref="TransactionToRedo"/> exists and <see cref="Transaction.CanRedo"/>.
        /// </summary>
        public bool CanRedo()
        {
            if (!IsEnabled) return false;
            if (TransactionLevel > 0) return false;
            var trans = TransactionToRedo;
            if (trans != null && trans.CanRedo()) return true;
            return false;
        }


        /// <summary>
        /// Gets whether this object is undoing or redoing changes.
        /// </summary>
        /// <value>This value is true when in the midst of an <see cref="Undo"/> or <see cref="Redo"/> operation.</value>
        public bool IsUndoingRedoing { get; private set; }

        /// <summary>
        /// Undo the next transaction.
        /// </summary>
        /// <remarks>
        /// If <see cref="CanUndo"/> is false, this does nothing.
        /// </remarks>
        public void Undo()
        {
            if (!CanUndo()) return;
            var trans = TransactionToUndo;
            try
            {
                IsUndoingRedoing = true;
                _RaiseChanged("StartingUndo", "Undo", trans);
                // HistoryIndex moves before trans.Undo runs. An exception from Undo is logged and
                // swallowed with the index already moved, and FinishedUndo is still raised.
                HistoryIndex--;
                trans.Undo();
            }
            catch (System.Exception other)
            {  // make sure we reset the state and clear our list of changes
                Trace.Debug("undo error: " + other.ToString());
            }
            finally
            {
                _RaiseChanged("FinishedUndo", "Undo", trans);
                IsUndoingRedoing = false;
            }
        }

        /// <summary>
        /// Redo the next transaction.
        /// </summary>
        /// <remarks>
        /// If <see cref="CanRedo"/> is false, this does nothing.
        /// </remarks>
        public void Redo()
        {
            if (!CanRedo()) return;
            var trans = TransactionToRedo;
            try
            {
                IsUndoingRedoing = true;
                _RaiseChanged("StartingRedo", "Redo", trans);
                // Same order as Undo: the index advances first, and a failure in Redo is logged,
                // not rethrown.
                HistoryIndex++;
                trans.Redo();
            }
            catch (System.Exception other)
            {  // make sure we reset the state and clear our list of changes
                Trace.Debug("redo error: " + other.ToString());
            }
            finally
            {
                _RaiseChanged("FinishedRedo", "Redo", trans);
                IsUndoingRedoing = false;
            }
        }


        // maintain info about the transactions
        private List<Transaction> _History;
        private bool _ChecksTransactionLevel;
        private List<string> _NestedTransactionNames;
        private List<int> _NestedTransactionStarts;
        private bool _FirstTransaction;
        private bool _IsPendingClear;
        private bool _IsPendingUnmodified;
        private bool _IsJustDiscarded;
        private bool _IsInternalTransaction;

        /// <summary>
        /// Gets the recorded <see cref="Transaction"/>s.
        /// </summary>
        /// <value>
        /// A list of Transactions, which may depend on where you are currently undone or redone.
        /// </value>
        public IReadOnlyList<Transaction> History
        {
            get { return _History; }
        }


        /// <summary>
        /// Gets the index into the <see cref="History"/> at the current transaction.
        /// </summary>
        /// <value>
        /// If this is negative the next <see cref="Undo"/> does nothing.
        /// </value>
        public int HistoryIndex { get; private set; }

        /// <summary>
        /// Gets the <see cref="Transaction"/> currently in process (because of recorded changes), if there is one, or null.
        /// </summary>
        /// <remarks>
        /// A null value does not necessarily mean that <see cref="IsInTransaction"/> is false --
        /// it may be true if the UndoManager is not <see cref="IsEnabled">Enabled</see> or if no changes have been made in the transaction yet.
        /// </remarks>
        public Transaction CurrentTransaction { get; private set; }

        /// <summary>
        /// Gets the current nesting level of transaction starts and ends.
        /// </summary>
        /// <value>
        /// A value of zero indicates that the UndoManager is not in a transaction.
        /// </value>
        public int TransactionLevel { get; private set; }

        /// <summary>
        /// Returns true if the <see cref="TransactionLevel"/> is greater than zero.
        /// </summary>
        public bool IsInTransaction
        {
            get { return TransactionLevel > 0; }
        }

        internal bool ChecksTransactionLevel
        {
            get { return _ChecksTransactionLevel; }
            set { _ChecksTransactionLevel = value; }
        }

        /// <summary>
        /// Gets the list of nested transaction names that are currently active.
        /// </summary>
        public IReadOnlyList<string> NestedTransactionNames
        {
            get { return _NestedTransactionNames; }
        }

        internal bool IsPendingClear
        {
            get { return _IsPendingClear; }
            set { _IsPendingClear = value; }
        }

        internal bool IsPendingUnmodified
        {
            get { return _IsPendingUnmodified; }
            set { _IsPendingUnmodified = value; }
        }

        internal bool IsInternalTransaction
        {
            get { return _IsInternalTransaction; }
            set { _IsInternalTransaction = value; }
        }

        internal bool IsJustDiscarded
        {
            get { return _IsJustDiscarded; }
        }

        private void _RaiseChanged(string ch, string tname, Transaction val = null)
        {
            var e = new ChangedEvent();
            e.Change = ChangeType.Transaction;  // a fake ChangeType
            e.PropertyName = ch;
            e.Object = val;
            e.OldValue = tname;
            // One event instance goes to every model with only Model reassigned, so a listener
            // that keeps e after the call sees whichever model was set last. Models that are not
            // IInternalModel receive nothing.
            foreach (var m in this.Models)
            {
                e.Model = m;
                (m as IInternalModel)?.CallChangedListeners(e);
            }
        }

        /// <summary>
        /// This method records changes from the model into the <see cref="CurrentTransaction"/>.
        /// </summary>
        /// <param name="e"></param>
        public void HandleChanged(ChangedEvent e)
        {
            if (!IsEnabled) return;
            if (IsUndoingRedoing) return;  // don't change history while undoing or redoing
            if (!SkipsEvent(e))
            {
                var t = CurrentTransaction;
                // The Transaction is created only when a change is recorded. A transaction with no
                // recorded changes leaves CurrentTransaction null, and its commit adds nothing to
                // the history.
                if (t == null)
                {
                    t = new Transaction();
                    CurrentTransaction = t;
                }
                var ec = e.Copy();
                t._Changes.Add(ec);
                // Changes outside any transaction are reported only when checking is on, after the
                // first transaction, and once the diagram's initial layout has completed.
                if (ChecksTransactionLevel && TransactionLevel <= 0 && !_FirstTransaction)
                {
                    var d = e.Diagram;
                    if (d != null && !d.IsInitialLayoutCompleted) return;  // don't warn about changes during initial inserts & layout
                    Trace.Debug("Change not within a transaction: " + ec.ToString());
                }
            }
        }

        /// <summary>
        /// This predicate is called by <see cref="HandleChanged" /> to skip recording of a ChangedEvent.
        /// </summary>
        /// <param name="e"></param>
        /// <remarks>
        /// This currently skips events about things in a temporary <see cref="Layer"/>.
        /// </remarks>
        /// <returns>True if the event should be ignored.</returns>
        public bool SkipsEvent(ChangedEvent e)
        {
            if (e == null) return true;
            if (e.Change == ChangeType.None) return true;
            var obj = e.Object;
            // Changes to objects in a temporary layer, or to a temporary layer itself, are never
            // recorded.
            if (obj is GraphObject && ((GraphObject)obj).Layer != null)
            {
                var lay = ((GraphObject)obj).Layer;
                if (lay != null && lay.IsTemporary) return true;
            }
            else if (obj is Layer && ((Layer)obj).IsTemporary)
            {
                return true;
            }
            return false;
        }
    }
}
