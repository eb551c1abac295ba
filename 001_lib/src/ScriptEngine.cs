	/*
	 * Runs compiled scripts as cooperative threads inside a game Action. MapModuleToRuntimeSpace
	 * maps a module and its references into RuntimeProcedureInfo entries, and CompileProcedure
	 * binds each line to a static nc handler. An ActionProcessInfo then holds the global slots,
	 * event handlers and threads. Each ActionThreadInfo keeps a 65536-slot value stack for frames
	 * and operands, plus a stack of Actions. TickAllProcess ticks each thread, and a
	 * ProcedureState on top runs ProcessScript until a waiter, an idle loop or a return takes
	 * over. Command and callee results reach the waiting procedure through UnregisterAction, and
	 * VarRef values let callees and reflection calls write back into variables.
	 */
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics;

	/// <summary>
	/// The engine is itself an Action. Once EndProcess has removed the last ActionProcessInfo, it
	/// ends through EndOfAction. Processes are started with BeginProcess and driven by
	/// TickAllProcess and RenderAllProcess, which are protected so that a derived class calls them.
	/// </summary>
	public abstract class ScriptEngine : Action
	{
		/// <summary>
		/// One script thread. myMemory is both the operand stack and the frame store:
		/// myStackPointer is the next free slot and myBasePointer marks the current frame. myAction
		/// stacks the procedures and host actions of the thread, and the top one is the one that
		/// runs.
		/// </summary>
		protected internal sealed class ActionThreadInfo
		{
			/// <summary>
			/// One entry of the trace that Terminate hands to the exception handler. File stays
			/// null for names pushed without an '@'.
			/// </summary>
			private class CallStackInfo
			{
				public string Name;
				public string File;
				public int Line;
			}

			private ActionProcessInfo myProcess;
			private bool myRunning = true;
			/// <summary>
			/// 65536 slots shared by the arguments, frame headers, locals and temporaries of all
			/// nested calls. Push throws once they are all used.
			/// </summary>
			private ScriptValue[] myMemory = new ScriptValue[64 * 1024];
			/// <summary>
			/// Index into the current procedure's instruction list. GetNextCommand advances it
			/// while fetching, and jumps overwrite it through GoNext.
			/// </summary>
			private int myInstructionPointer;
			private int myStackPointer;
			/// <summary>
			/// Frame anchor set by EnterProcedure. The slots below it hold the saved base pointer,
			/// the saved instruction pointer, the argument count and then the arguments. The slots
			/// from it upward hold the locals.
			/// </summary>
			private int myBasePointer;
			/// <summary>
			/// Procedure that Terminate runs when an exception ends the thread. Instance null means
			/// no handler is set.
			/// </summary>
			private ScriptValue myOnException;
			/// <summary>
			/// Has no value until the outermost procedure returns through ExitProcedure.
			/// WaitForCompletion reads it on a thread handle.
			/// </summary>
			private ScriptValue? myExitCode;
			/// <summary>
			/// The bottom entry is the first procedure or host action of the thread, and the top
			/// one decides what Tick does.
			/// </summary>
			private Stack<Action> myAction = new Stack<Action>();
			/// <summary>
			/// Raise and Quit fill this queue and ActionEventProc drains it. A null entry asks the
			/// idle loop to end.
			/// </summary>
			private Queue<ScriptValue[]> myRequestedEvent = new Queue<ScriptValue[]>();
			private Stack<CallStackInfo> myCallStack = new Stack<CallStackInfo>();

			/// <summary>
			/// Called by ncDBG. It updates the innermost call stack entry so traces report the
			/// current line, and Peek throws if that stack is empty.
			/// </summary>
			internal void SetCurrentLineNumber(int number)
			{
				this.myCallStack.Peek().Line = number;
			}

			internal ActionThreadInfo(ActionProcessInfo process, RuntimeProcedureInfo proc, params ScriptValue[] args)
			{
				this.myProcess = process;

				// Clearing r makes each argument a plain value. The new thread's argument slots
				// then get a VarRef to themselves in EnterProcedure, instead of pointing into
				// another thread's memory.
				for (int i = 0; i < args.Length; i++)
				{
					args[i].r = null;
				}

				this.EnterProcedure(proc, args);
			}

			/// <summary>
			/// Starts a thread that runs a host Action rather than a script.
			/// ActionProcessInfo.RegisterAction uses this with an empty name. When that action
			/// ends, UnregisterAction finds nothing left beneath it and removes the thread.
			/// </summary>
			internal ActionThreadInfo(ActionProcessInfo process, string name, Action obj)
			{
				this.myProcess = process;

				this.PushCallee(name);

				this.RegisterAction(obj);
			}

			public ActionProcessInfo Process
			{
				[DebuggerStepThrough]
				get { return this.myProcess; }
			}

			public ScriptValue? ExitCode
			{
				[DebuggerStepThrough]
				get { return this.myExitCode; }
			}
			
			/// <summary>
			/// Cleared by SuspendThread and by Terminate when no handler takes over. TickAllProcess
			/// skips threads whose Running is false.
			/// </summary>
			internal bool Running
			{
				[DebuggerStepThrough]
				get { return this.myRunning; }
				[DebuggerStepThrough]
				set { this.myRunning = value; }
			}

			/// <summary>
			/// Stores at myStackPointer and then advances it. After 65536 values are stored, the
			/// next push throws.
			/// </summary>
			internal void Push(ScriptValue value)
			{
				if (this.myStackPointer >= this.myMemory.Length)
				{
					throw new Exception("内部スタックがオーバーフローしました。");
				}
				this.myMemory[this.myStackPointer++] = value;
			}
			
			/// <summary>
			/// Has no underflow check, so callers must pop only what was pushed before.
			/// </summary>
			internal ScriptValue Pop()
			{
				return this.myMemory[--this.myStackPointer];
			}

			internal void PushCallee(string name)
			{
				CallStackInfo item = new CallStackInfo();

				int at = name.IndexOf("@");
				if (at != -1)
				{
					item.Name = name.Substring(0, at);
					item.File = name.Substring(at + 1);
					item.Line = 0;
				}
				else
				{
					item.Name = name;
					item.File = null;
					item.Line = 0;
				}
				
				this.myCallStack.Push(item);
			}

			/// <summary>
			/// Pairs with PushCallee. EnterProcedure, ncCALLCmd and the host-action constructor
			/// push entries; UnregisterAction, ncCALLCmd and cmdCall pop them.
			/// </summary>
			internal void PopCallee()
			{
				this.myCallStack.Pop();
			}

			/// <summary>
			/// Only values holding a RuntimeProcedureInfo pass IsValidProcedure. The handler set
			/// before is returned.
			/// </summary>
			internal ScriptValue SetExceptionHandler(ScriptValue name)
			{
				if (!this.myProcess.Engine.IsValidProcedure(name))
				{
					throw new ArgumentException("プロシージャが必要です。");
				}

				ScriptValue old = this.myOnException;
				this.myOnException = name;
				return old;
			}

			/// <summary>
			/// Tears the thread down when an exception ends it or when it is removed. With both an
			/// exception and a handler, the cleared thread is reused to run the handler with two
			/// lists. Otherwise the trace is cleared and Running goes false, which TickAllProcess
			/// reads as the cue to remove the thread.
			/// </summary>
			internal void Terminate(Exception ex)
			{
				// Host actions such as waiters are disposed if they implement IDisposable, before
				// the stack is cleared.
				foreach (Action action in this.myAction)
				{
					if (action is IDisposable)
					{
						(action as IDisposable).Dispose();
					}
				}
				this.myAction.Clear();

				// Every one of the 65536 slots is visited, not just those below the stack pointer.
				// Any IDisposable object held in a slot is disposed.
				foreach (ScriptValue value in this.myMemory)
				{
					if (value.Instance is IDisposable)
					{
						(value.Instance as IDisposable).Dispose();
					}
				}
				Array.Clear(this.myMemory, 0, this.myMemory.Length);
				
				this.myRequestedEvent.Clear();

				// Resetting the three pointers leaves an empty stack, so a handler entered below
				// starts a fresh frame at slot 0.
				this.myBasePointer = 0;
				this.myStackPointer = 0;
				this.myInstructionPointer = 0;

				if (ex != null && this.myOnException.Instance != null)
				{
					// The call stack enumerates the innermost entry first, so the trace starts
					// with the procedure that was running. Entries with a file read like 'Name(12)
					// in File'.
					List<string> trace = new List<string>(this.myCallStack.Count);
					foreach (CallStackInfo cs in this.myCallStack)
					{
						if (cs.File != null)
						{
							trace.Add(string.Format("{0}({1}) in {2}", cs.Name, cs.Line, cs.File));
						}
						else
						{
							trace.Add(cs.Name);
						}
					}

					// The outer message is pushed first and the inner ones on top of it, so the
					// innermost cause ends up at the top of this stack.
					Stack<string> exception = new Stack<string>();
					exception.Push(ex.Message);
					for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
					{
						exception.Push(inner.Message);
					}

					// The handler gets the message list and the trace list as its two arguments.
					// Running is left as it was, so the thread goes on in the handler. The old
					// call stack stays beneath the handler's entry.
					RuntimeProcedureInfo rpi = (RuntimeProcedureInfo)this.myOnException.Instance;
					this.EnterProcedure(rpi, new ScriptValue[] { new ScriptValue(CollectionUtil.CreateStdList(exception)), new ScriptValue(CollectionUtil.CreateStdList(trace)) });
				}
				else
				{
					// With no exception or no handler, the thread stops. TickAllProcess removes a
					// thread whose Running is false after this.
					this.myCallStack.Clear();
					this.myRunning = false;
				}
			}

			/// <summary>
			/// The top of the action stack. Peek throws when the stack is empty.
			/// </summary>
			internal Action CurrentAction
			{
				[DebuggerStepThrough]
				get { return this.myAction.Peek(); }
			}
			
			/// <summary>
			/// Commands such as GetProcedure use this to find the module of the procedure that
			/// called them.
			/// </summary>
			internal RuntimeProcedureInfo CurrentProcedureInfo
			{
				[DebuggerStepThrough]
				get { return this.CurrentProcedure.RPI; }
			}
			
			/// <summary>
			/// The cast throws if the top action is not a ProcedureState. Callers reach it while a
			/// script instruction or a command called from one is running.
			/// </summary>
			private ProcedureState CurrentProcedure
			{
				[DebuggerStepThrough]
				get { return (ProcedureState)this.CurrentAction; }
			}

			/// <summary>
			/// Stack ToArray lists the top first. Reversing the array draws the bottom action first
			/// and the most recent action last, over the others.
			/// </summary>
			internal void Render(IGraphicsDevice r)
			{
				Action[] actions = this.myAction.ToArray();
				Array.Reverse(actions);
				foreach (Action paint in actions)
				{
					paint.Render(r);
				}
			}
			
			/// <summary>
			/// Action standing for one active procedure call. Its unregister callback is the
			/// thread's UnregisterAction. As result receiver and sender, it moves values through
			/// the thread stack: SetResult pushes a finished callee's or command's result for the
			/// script to use, and GetResult pops the value ExitProcedure pushed.
			/// </summary>
			[DebuggerStepThrough]
			private sealed class ProcedureState : Action, IActionResultReceiver, IActionResultSender
			{
				private ActionThreadInfo myThread;
				private RuntimeProcedureInfo myRPI;

				public ProcedureState(ActionThreadInfo ati, RuntimeProcedureInfo rpi)
					: base(new UnregisterActionCallback(ati.UnregisterAction))
				{
					this.myThread = ati;
					this.myRPI = rpi;
				}

				public RuntimeProcedureInfo RPI
				{
					get { return this.myRPI; }
				}

				/// <summary>
				/// Has no bounds check of its own: reading past the last instruction throws from
				/// the list indexer.
				/// </summary>
				public NativeCommandInfo GetInstruction(int index)
				{
					return this.myRPI.info[index];
				}
				
				/// <summary>
				/// Each tick of a procedure runs the engine's interpreter on the owning thread
				/// until something other than a procedure is on top.
				/// </summary>
				public override void Tick(TimeSpan delta)
				{
					ScriptEngine eng = this.myThread.Process.Engine;
					eng.ProcessScript(this.myThread);
				}
				
				public void SetResult(ScriptValue state)
				{
					this.myThread.Push(state);
				}

				public ScriptValue GetResult()
				{
					return this.myThread.Pop();
				}
			}

			/// <summary>
			/// Idle loop pushed by Idle. While it is on top, it dispatches queued events as
			/// procedure calls. When the queue is empty, it enters the onIdle procedure again, if
			/// one was given.
			/// </summary>
			private class ActionEventProc : Action
			{
				private ActionThreadInfo myThread;
				private ScriptValue myOnIdle;

				public ActionEventProc(UnregisterActionCallback unreg, ActionThreadInfo ati, ScriptValue onIdle)
					: base(unreg)
				{
					this.myThread = ati;
					this.myOnIdle = onIdle;
				}

				/// <summary>
				/// An entry from Raise holds the procedure in args[0], and the entries after it are
				/// passed as that procedure's arguments.
				/// </summary>
				public override void Tick(TimeSpan delta)
				{
					if (this.myThread.myRequestedEvent.Count > 0)
					{
						ScriptValue[] args = this.myThread.myRequestedEvent.Dequeue();
						if (args != null)
						{
							this.myThread.EnterProcedure((RuntimeProcedureInfo)args[0].Instance, CollectionUtil.ToArray(args, 1));

							// A real tick runs the new procedure at once. GetNextCommand ticks
							// with TimeSpan.Zero because it is already inside ProcessScript, which
							// then runs the procedure itself.
							if (delta != TimeSpan.Zero)
							{
								this.myThread.Tick(delta);
							}
						}
						else
						{
							// A null entry comes from Quit and ends the loop. A procedure below
							// receives an empty string as the result. If the loop was the last
							// action, the thread is removed, and removing a primary thread ends
							// its process.
							this.EndOfAction();
						}
					}
					else if (this.myOnIdle.Instance != null)
					{
						// When nothing is queued, the idle procedure is entered anew on each tick
						// and runs like an event procedure.
						this.myThread.EnterProcedure((RuntimeProcedureInfo)this.myOnIdle.Instance, new ScriptValue[0]);
					}
				}
			}

			/// <summary>
			/// Runs the top action and keeps going while a procedure is on top. When a waiter ends
			/// during its tick and uncovers the calling procedure, the script continues in the same
			/// tick instead of the next one.
			/// </summary>
			[DebuggerStepThrough]
			internal void Tick(TimeSpan delta)
			{
				do
				{
					this.CurrentAction.Tick(delta);
				}
				while (this.myAction.Count > 0 && this.myAction.Peek() is ProcedureState);
			}

			/// <summary>
			/// Used by the jump handlers. Because a jump ends its fetched batch, the new pointer
			/// takes effect on the next fetch.
			/// </summary>
			[DebuggerStepThrough]
			internal void GoNext(int jumpTo)
			{
				this.myInstructionPointer = jumpTo;
			}

			/// <summary>
			/// Returns the next batch of instructions for ProcessScript, or null when no procedure
			/// is on top, which ends ProcessScript.
			/// </summary>
			internal NativeCommandInfo[] GetNextCommand()
			{
				// An idle loop on top first gets a zero-length tick, so that a queued event or the
				// idle procedure can be entered and run in this same pass.
				if (this.myAction.Count > 0 && this.myAction.Peek() is ActionEventProc)
				{
					((ActionEventProc)this.CurrentAction).Tick(TimeSpan.Zero);
				}

				if (this.myAction.Count > 0 && this.myAction.Peek() is ProcedureState)
				{
					// Fetching stops after an instruction with CP set, or once 17 are collected. A
					// call or jump changes the instruction pointer or the top action after the
					// fetch loop has already advanced the pointer, so nothing beyond it may be
					// fetched in advance.
					List<NativeCommandInfo> list = new List<NativeCommandInfo>(16);
					NativeCommandInfo nci = null;
					do
					{
						nci = this.CurrentProcedure.GetInstruction(this.myInstructionPointer++);
						list.Add(nci);
					}
					while (nci.CP == false && list.Count <= 16);
					return list.ToArray();
				}

				return null;
			}

			/// <summary>
			/// The index is relative to myBasePointer: 0 and up are locals, and -4 and below are
			/// arguments after CompileProcedure's -(n+4) mapping. The value is read through the
			/// slot's VarRef, which for an argument passed by reference is the caller's variable.
			/// The returned value keeps its own r, so pushing it passes the variable on by
			/// reference.
			/// </summary>
			internal ScriptValue FastGetLocalValue(int index)
			{
				ScriptValue val = this.myMemory[this.myBasePointer + index];

				VarRef castRef = (VarRef)val.r;
				if (castRef != null)
				{
					return castRef.ptr[castRef.index];
				}
				else
				{
					return val;
				}
			}

			/// <summary>
			/// Only Instance is written through the slot's VarRef. The slot keeps its reference,
			/// and a by-reference argument updates the caller's variable.
			/// </summary>
			internal void FastSetLocalValue(int index, ScriptValue sv)
			{
				ScriptValue dest = myMemory[this.myBasePointer + index];
				
				VarRef castRef = (VarRef)dest.r;
				if (castRef != null)
				{
					castRef.ptr[castRef.index].Instance = sv.Instance;
				}
				else
				{
					dest.Instance = sv.Instance;
				}
			}

			/// <summary>
			/// The pushed action becomes the top and runs on the thread's next tick. Until it ends,
			/// the procedure below it is suspended.
			/// </summary>
			internal void RegisterAction(Action obj)
			{
				this.myAction.Push(obj);
			}

			/// <summary>
			/// Ends the top action: it pops the action, drops its call stack entry, and passes the
			/// action's result to the action below if that one receives results.
			/// </summary>
			internal void UnregisterAction(Action obj)
			{
				// When the check fails, the action has already been popped before the exception is
				// thrown.
				if (!object.ReferenceEquals(obj, this.myAction.Pop()))
				{
					throw new ArgumentException("obj is not last action.", "obj");
				}
				
				PopCallee();
				
				ScriptValue state;
					
				if (obj is IActionResultSender)
				{
					state = ((IActionResultSender)obj).GetResult();
				}
				else
				{
					// An action without a result still delivers an empty string, so the receiving
					// procedure gets a value pushed.
					state = string.Empty;
				}
					
				if (this.myAction.Count > 0)
				{
					if (this.myAction.Peek() is IActionResultReceiver)
					{
						((IActionResultReceiver)this.myAction.Peek()).SetResult(state);
					}
				}
				else
				{
					// The bottom procedure's return value goes back on the stack, so that
					// ExitProcedure can pop it as the exit code. A host action that was last
					// leaves the thread with no exit code and removes it.
					if (obj is ProcedureState)
					{
						this.Push(state);
					}
					else
					{
						this.myExitCode = null;
						this.myProcess.RemoveThread(this);
					}
				}
			}
			
			/// <summary>
			/// Reads the argument count at BP-3 and the arguments below it. With two arguments,
			/// index 0 is at BP-4 and index 1 at BP-5, matching args[0] and args[1] of
			/// EnterProcedure(rpi, args).
			/// </summary>
			internal ScriptValue[] GetArguments()
			{
				int count = this.myMemory[this.myBasePointer - 3].AsInt32();
				ScriptValue[] list = new ScriptValue[count];
				for (int index = 0; index < count; index++)
				{
					list[index] = this.myMemory[this.myBasePointer - 3 - 1 - index];
				}
				return list;
			}

			/// <summary>
			/// Builds a frame over argc values already on the stack, with index 0 at the top.
			/// Example: with SP 10 and argc 2, the arguments are at 9 and 8, argc, IP and BP go to
			/// 10, 11 and 12, the new BP is 13, and 3 locals take SP to 16.
			/// </summary>
			private void EnterProcedure(RuntimeProcedureInfo rpi, int argc)
			{
				for (int index = 0; index < argc; index++)
				{
					VarRef vref = new VarRef();
					
					// 参照渡し対策
					vref.ptr = this.myMemory;
					// An argument that arrived with a VarRef keeps it, so writes reach the
					// caller's variable. A plain value gets a VarRef to its own slot, so it can be
					// passed on by reference in turn.
					vref.index = this.myStackPointer - index - 1;
					if (this.myMemory[ vref.index ].r == null)
					{
						this.myMemory[ vref.index ].r = vref;
					}
				}
				
				Push(argc);
				
				Push(this.myInstructionPointer);
				Push(this.myBasePointer);
				
				this.myBasePointer = this.myStackPointer;

				// The new procedure starts at instruction 0. The caller's pointer was saved at
				// BP-2 for ExitProcedure.
				this.myInstructionPointer = 0;

				// Each local slot's r is set to a VarRef to itself, whatever the slot held before,
				// so local reads and writes go through it.
				for (int index = 0; index < rpi.local; index++)
				{
					VarRef vref = new VarRef();

					{
						vref.ptr = this.myMemory;
						vref.index = this.myStackPointer + index;
						this.myMemory[ vref.index ].r = vref;
					}
				}

				this.myStackPointer += rpi.local;

				// The trace entry uses 'Name@FilePath' so that PushCallee records the file.
				this.PushCallee(rpi.code.Name + "@" + rpi.code.Module.FilePath);

				// The new ProcedureState on top is what makes GetNextCommand fetch from this
				// procedure next.
				this.RegisterAction(new ProcedureState(this, rpi));
			}
			
			/// <summary>
			/// Pushes args from last to first, so args[0] ends on top as index 0 of the private
			/// overload.
			/// </summary>
			internal void EnterProcedure(RuntimeProcedureInfo rpi, ScriptValue[] args)
			{
				for (int index = args.Length - 1; index >= 0; index--)
				{
					Push(args[index]);
				}
				
				this.EnterProcedure(rpi, args.Length);
			}
			
			/// <summary>
			/// Used by ncCALLProc, where the script has already pushed the argc values.
			/// </summary>
			internal void EnterProcedureFromScript(RuntimeProcedureInfo rpi, int argc)
			{
				this.EnterProcedure(rpi, argc);
			}
			
			/// <summary>
			/// Unwinds the frame. Setting SP to BP drops the locals. The saved base pointer,
			/// instruction pointer and argc are popped in reverse order of pushing, and then the
			/// arguments are dropped. Example: with BP 13 and argc 2, SP goes to 13, then 10, then
			/// 8, and retval is pushed at 8.
			/// </summary>
			internal bool ExitProcedure(ScriptValue retval)
			{
				this.myStackPointer = this.myBasePointer;
				
				this.myBasePointer = Pop().AsInt32();

				this.myInstructionPointer = Pop().AsInt32();

				int argc = Pop().AsInt32();
				this.myStackPointer -= argc;
				
				Push(retval);
				
				// The procedure's action is read before EndOfAction ends it. ProcedureState is
				// built with UnregisterAction as its callback. There GetResult pops retval again,
				// and a receiver below pushes it back.
				ProcedureState ps = this.CurrentProcedure;
				ps.EndOfAction();
				
				// With nothing left, the thread has returned from its outermost procedure.
				// UnregisterAction pushed retval back, and it is popped here as the exit code
				// before the thread is removed. Returning false tells the caller the thread is
				// gone.
				if (this.myAction.Count <= 0)
				{
					this.myExitCode = ps.GetResult();
					this.myProcess.RemoveThread(this);
					return false;
				}

				return true;
			}

			/// <summary>
			/// Copies only Instance into the queued array, so event arguments carry no VarRef into
			/// the raiser's variables. The event runs once the thread's idle loop is on top.
			/// </summary>
			internal void Raise(RuntimeProcedureInfo eventProc, params ScriptValue[] args)
			{
				ScriptValue[] array = new ScriptValue[args.Length + 1];
				
				array[0] = new ScriptValue(eventProc);
				for (int i = 0; i < args.Length; i++)
				{
					array[i + 1].Instance = args[i].Instance;
				}
				
				this.myRequestedEvent.Enqueue(array);
			}

			/// <summary>
			/// A null onIdle is allowed and makes the loop just wait for events. Any other value
			/// has to be a procedure.
			/// </summary>
			internal void Idle(ScriptValue onIdle)
			{
				if (onIdle.Instance != null && !this.myProcess.Engine.IsValidProcedure(onIdle))
				{
					throw new Exception("プロシージャが必要です。");
				}

				this.RegisterAction(new ActionEventProc(new UnregisterActionCallback(this.UnregisterAction), this, onIdle));
			}

			/// <summary>
			/// The queue is first-in first-out, so events queued before Quit still run before the
			/// loop ends.
			/// </summary>
			internal void Quit()
			{
				this.myRequestedEvent.Enqueue(null);
			}
		}

		/// <summary>
		/// One running script module: its global slots, procedures, event handlers and threads.
		/// myThreads[0] is the primary thread started at Main, and removing it ends the whole
		/// process.
		/// </summary>
		protected internal sealed class ActionProcessInfo
		{
			private ScriptEngine myEngine;
			/// <summary>
			/// Holds the globals of the module and of every module it references, laid out by
			/// MapModuleToRuntimeSpace. Each slot has a VarRef to itself.
			/// </summary>
			private ScriptValue[] myStorage;
			/// <summary>
			/// Keyed by event name, ignoring case.
			/// </summary>
			private Dictionary<string, List<RuntimeProcedureInfo>> myEventHandlers = CollectionUtil.CreateCaseInsensitiveDictionary<List<RuntimeProcedureInfo>>(64);
			private List<ActionThreadInfo> myThreads = new List<ActionThreadInfo>(4);
			/// <summary>
			/// Keys are '&lt;module hash&gt;.&lt;procedure name&gt;' for procedures and
			/// '!&lt;module hash&gt;' for module initializers.
			/// </summary>
			private Dictionary<string, RuntimeProcedureInfo> myRPIMap;
			/// <summary>
			/// Taken from the primary thread when it is removed.
			/// </summary>
			private ScriptValue? myExitCode;
			
			/// <summary>
			/// Returns the slot together with its VarRef, so a global pushed by ncLDG can be passed
			/// by reference.
			/// </summary>
			internal ScriptValue FastGetValue(int index)
			{
				return this.myStorage[index];
			}

			/// <summary>
			/// Only Instance changes; the slot's VarRef stays.
			/// </summary>
			internal void FastSetValue(int index, ScriptValue value)
			{
				this.myStorage[index].Instance = value.Instance;
			}

			/// <summary>
			/// Returns null when the key is not mapped.
			/// </summary>
			internal RuntimeProcedureInfo GetRPI(string name)
			{
				RuntimeProcedureInfo rpi = null;
				this.myRPIMap.TryGetValue(name, out rpi);
				return rpi;
			}

			internal ActionProcessInfo(ScriptEngine eng, ModuleInfo script, params ScriptValue[] args)
			{
				this.myEngine = eng;

				{
					int globalAreaSize;
					// Maps and compiles the module and its references, and reports how many global
					// slots they need in total.
					this.myRPIMap = eng.MapModuleToRuntimeSpace(script, out globalAreaSize);
					this.myStorage = new ScriptValue[globalAreaSize];
					for (int index = 0; index < this.myStorage.Length; index++)
					{
						VarRef vref = new VarRef();

						{
							vref.ptr = this.myStorage;
							vref.index = index;
							this.myStorage[ vref.index ].r = vref;
						}
					}
				}

				// The primary thread starts at Main of the root module. If Main is missing, the
				// indexer throws.
				ActionThreadInfo primaryThread = this.AddThread(new ScriptValue(this.myRPIMap[script.GetHashCode() + "." + "Main"]), args);
				
				// Initializers are entered on top of Main, so one entered later runs sooner. Main
				// starts only after all of them have returned.
				foreach (KeyValuePair<string, RuntimeProcedureInfo> kv in this.myRPIMap)
				{
					if (kv.Key.StartsWith("!"))
					{
						primaryThread.EnterProcedure(kv.Value, new ScriptValue[] { });
					}
				}
			}

			public ScriptEngine Engine
			{
				get { return this.myEngine; }
			}

			/// <summary>
			/// Returns a copy, so TickAllProcess can iterate while threads are added or removed.
			/// </summary>
			internal ActionThreadInfo[] GetThreads()
			{
				return this.myThreads.ToArray();
			}
			
			internal bool HasThread
			{
				get { return (this.myThreads.Count > 0); }
			}

			/// <summary>
			/// The thread added first, which is the one the constructor starts at Main.
			/// </summary>
			private ActionThreadInfo PrimaryThread
			{
				get { return this.myThreads[0]; }
			}

			public ScriptValue? ExitCode
			{
				get { return this.myExitCode; }
			}

			/// <summary>
			/// A thread added during TickAllProcess is not in that call's snapshot, so it first
			/// runs on the following call.
			/// </summary>
			internal ActionThreadInfo AddThread(ScriptValue proc, params ScriptValue[] args)
			{
				if (!this.myEngine.IsValidProcedure(proc))
				{
					throw new Exception("プロシージャが必要です。");
				}
				
				ActionThreadInfo ati = new ActionThreadInfo(this, (RuntimeProcedureInfo)proc.Instance, args);
				this.myThreads.Add(ati);
				
				return ati;
			}

			/// <summary>
			/// Removing the primary thread terminates every thread of the process, takes the
			/// primary's exit code as the process exit code, and asks the engine to drop the
			/// process. Any other thread is terminated and dropped alone.
			/// </summary>
			internal void RemoveThread(ActionThreadInfo ati)
			{
				if (object.ReferenceEquals(ati, this.PrimaryThread))
				{
					foreach (ActionThreadInfo th in this.myThreads)
					{
						th.Terminate(null);
					}
					this.myThreads.Clear();
					
					this.myExitCode = ati.ExitCode;
					this.myEngine.EndProcess(this);
				}
				else
				{
					ati.Terminate(null);
					this.myThreads.Remove(ati);
				}
			}

			/// <summary>
			/// Registering the same procedure twice adds it twice, so it runs twice for each event.
			/// </summary>
			internal void RegisterEventHandler(string eventName, ScriptValue proc)
			{
				if (!this.myEngine.IsValidProcedure(proc))
				{
					throw new Exception("プロシージャが必要です。");
				}

				List<RuntimeProcedureInfo> list;
				if (!this.myEventHandlers.TryGetValue(eventName, out list))
				{
					list = new List<RuntimeProcedureInfo>(2);
					this.myEventHandlers.Add(eventName, list);
				}
				list.Add((RuntimeProcedureInfo)proc.Instance);
			}

			/// <summary>
			/// Removes one occurrence, and an unknown name or procedure is ignored. A list emptied
			/// this way stays registered.
			/// </summary>
			internal void UnregisterEventHandler(string eventName, ScriptValue proc)
			{
				if (!this.myEngine.IsValidProcedure(proc))
				{
					throw new Exception("プロシージャが必要です。");
				}

				List<RuntimeProcedureInfo> list;
				if (this.myEventHandlers.TryGetValue(eventName, out list))
				{
					list.Remove((RuntimeProcedureInfo)proc.Instance);
				}
			}

			/// <summary>
			/// Events go to the primary thread's queue, one entry per handler, in registration
			/// order. Returns true when the name has a list, even an empty one, and false when it
			/// was never registered. A null name asks the primary thread to quit instead.
			/// </summary>
			internal bool CallEventHandler(string eventName, params ScriptValue[] args)
			{
				if (eventName != null)
				{
					List<RuntimeProcedureInfo> list = null;
					if (this.myEventHandlers.TryGetValue(eventName, out list))
					{
						foreach (RuntimeProcedureInfo eventProc in list)
						{
							this.PrimaryThread.Raise(eventProc, args);
						}
						return true;
					}
					return false;
				}
				else
				{
					this.PrimaryThread.Quit();
					return true;
				}
			}

			/// <summary>
			/// Runs a host action as a thread of its own in this process. The thread ends when the
			/// action ends.
			/// </summary>
			internal void RegisterAction(Action obj)
			{
				this.myThreads.Add(new ActionThreadInfo(this, string.Empty, obj));
			}
		}

		/// <summary>
		/// Points at one slot of a ScriptValue array, either a thread's stack or a process's
		/// globals. It is stored in ScriptValue.r to make that slot writable from elsewhere.
		/// </summary>
		internal class VarRef
		{
			public ScriptValue[] ptr;
			public int index;
		}
		
		/// <summary>
		/// Command provider type names by assembly, static and so shared by all engines, and read
		/// by GetCommandMap. Adding the same assembly twice throws.
		/// </summary>
		private static Dictionary<System.Reflection.Assembly, IList<string>> myProcessors = new Dictionary<System.Reflection.Assembly, IList<string>>();

		internal static void AddCommandProcessor(System.Reflection.Assembly asm, IList<string> command_set_list)
		{
			myProcessors.Add(asm, command_set_list);
		}
		
		private GameEngineKernel myKernel;

		protected ScriptEngine(UnregisterActionCallback unreg, GameEngineKernel kernel)
			: base(unreg)
		{
			this.myKernel = kernel;
		}

		List<ActionProcessInfo> myProcesses = new List<ActionProcessInfo>(4);
		/// <summary>
		/// The thread TickAllProcess is ticking, and null otherwise. Commands and the public
		/// CallScript family act on it.
		/// </summary>
		private ActionThreadInfo myTargetThread;

		public static bool IsVarRef(ScriptValue sv)
		{
			return sv.r as VarRef != null;
		}

		/// <summary>
		/// Writes through the VarRef into the referenced slot and leaves that slot's r as it is. A
		/// value without a VarRef throws.
		/// </summary>
		public static void SetToVariable(ScriptValue varRef, object value)
		{
			if (IsVarRef(varRef))
			{
				VarRef castRef = (VarRef)varRef.r;
				castRef.ptr[castRef.index].Instance = value;
			}
			else
			{
				throw new ArgumentException("変数の参照ではありません。");
			}
		}
		
		/// <summary>
		/// Creating the process maps, compiles and starts it. Its threads run from the next
		/// TickAllProcess.
		/// </summary>
		protected ActionProcessInfo BeginProcess(ModuleInfo script, ScriptValue[] args)
		{
			ActionProcessInfo api = new ActionProcessInfo(this, script, args);
			this.myProcesses.Add(api);
			return api;
		}

		/// <summary>
		/// Called from RemoveThread when a primary thread ends. Removing the last process ends the
		/// engine's own action.
		/// </summary>
		protected virtual void EndProcess(ActionProcessInfo api)
		{
			this.myProcesses.Remove(api);
			
			if (this.myProcesses.Count == 0)
			{
				EndOfAction();
			}
		}
		
		protected bool HasProcess
		{
			get { return (this.myProcesses.Count > 0); }
		}

		/// <summary>
		/// Raises the event in every process and returns true if any of them has the name
		/// registered. A null name makes every process quit.
		/// </summary>
		protected bool CallEventHandler(string eventName, params ScriptValue[] args)
		{
			bool flag = false;
			
			foreach (ActionProcessInfo api in this.myProcesses)
			{
				flag |= api.CallEventHandler(eventName, args);
			}
			
			return flag;
		}

		/// <summary>
		/// The value must hold the pair pushed by an Async call. While the call runs, the result is
		/// null and false is returned. Once it completes, EndInvoke yields the command's return
		/// value, and an exception thrown by the command surfaces here.
		/// </summary>
		protected static bool GetAsyncCalledCommandResult(ScriptValue @async, out ScriptValue result)
		{
			KeyValuePair<IAsyncResult, CommandImpl> call = (KeyValuePair<IAsyncResult, CommandImpl>)@async.Instance;
			if (call.Key.IsCompleted)
			{
				result = call.Value.EndInvoke(call.Key);
				return true;
			}
			
			result = null;
			return false;
		}

		/// <summary>
		/// Resolves a name the way CompileProcedure resolves a call, relative to the module of the
		/// running procedure. 'ns.Proc' looks in the module registered as namespace root ns. A bare
		/// name looks in the own module first and then in referenced modules, where a second match
		/// throws as ambiguous and no match throws as well.
		/// </summary>
		private ScriptValue cmdGetProcedure(ScriptValue[] @params)
		{
			ModuleInfo here = this.CurrentThread.CurrentProcedureInfo.code.Module;
			
			string name = @params[0].AsString();
			int dot = name.IndexOf('.');
			if (dot != -1)
			{
				RuntimeProcedureInfo rpi = this.CurrentThread.Process.GetRPI(here.ModRootNs[name.Substring(0, dot)].GetHashCode() + "." + name.Substring(dot + 1));
				if (rpi != null)
				{
					return new ScriptValue(rpi);
				}
				else
				{
					throw new Exception("プロシージャを特定できません。");
				}
			}
			else
			{
				RuntimeProcedureInfo rpi = this.CurrentThread.Process.GetRPI(here.GetHashCode() + "." + name);
				if (rpi == null)
				{
					foreach (ModuleInfo aux in here.GetReferences())
					{
						RuntimeProcedureInfo _rpi = this.CurrentThread.Process.GetRPI(aux.GetHashCode() + "." + name);
						if (_rpi != null)
						{
							if (rpi == null)
							{
								rpi = _rpi;
							}
							else
							{
								throw new Exception("プロシージャを特定できません。");
							}
						}
					}
					
					if (rpi == null)
					{
						throw new Exception("プロシージャを特定できません。");
					}
				}

				return new ScriptValue(rpi);
			}
		}

		/// <summary>
		/// Commands run without a frame of their own, so this lists the arguments of the procedure
		/// that called the command.
		/// </summary>
		private ScriptValue cmdGetArguments(ScriptValue[] @params)
		{
			return cmdCreateList(this.CurrentThread.GetArguments());
		}

		private ScriptValue cmdCall(ScriptValue[] @params)
		{
			//@param{0} = Getで取得した値
			this.CallScript(@params[0], CollectionUtil.ToArray(@params, 1));
			
			//あらかじめGetした後にCall GetArgumentsがあるので、
			//Getした後のスタック情報は不正確になってしまう。
			this.CurrentThread.PopCallee();
			this.CurrentThread.PopCallee();
			// The two pops above remove the entry CallScript pushed and the 'Call' entry from
			// ncCALLCmd. One entry named after the procedure, with no file, replaces them, and
			// UnregisterAction pops it when the procedure ends.
			this.CurrentThread.PushCallee(((RuntimeProcedureInfo)@params[0].Instance).code.Name);
			
			return null;
		}

		/// <summary>
		/// Returns null on success. On failure it returns the exception message split at whitespace
		/// into a list of words, with empty entries dropped.
		/// </summary>
		private ScriptValue cmdPreloadScript(ScriptValue[] @params)
		{
			try
			{
				myKernel.ParseModule(@params[0].AsString());
				return null;
			}
			catch (Exception ex)
			{
				IList list = CollectionUtil.CreateStdList(ex.Message.Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
				return new ScriptValue(list);
			}
		}

		private ScriptValue cmdClearScriptCache(ScriptValue[] @params)
		{
			myKernel.ClearModuleCache();
			return null;
		}
		
		/// <summary>
		/// Parses the named module and starts it as a separate process of the engine that owns the
		/// current process. The extra parameters become Main's arguments, and the returned process
		/// can be polled with WaitForCompletion.
		/// </summary>
		private ScriptValue cmdBeginProcess(ScriptValue[] @params)
		{
			return new ScriptValue(this.myTargetThread.Process.Engine.BeginProcess(myKernel.ParseModule(@params[0].AsString()), CollectionUtil.ToArray(@params, 1)));
		}

		/// <summary>
		/// Starts a procedure value as a new thread of the current process and returns the thread
		/// for SuspendThread, ResumeThread and WaitForCompletion.
		/// </summary>
		private ScriptValue cmdRunThread(ScriptValue[] @params)
		{
			return new ScriptValue(this.myTargetThread.Process.AddThread(@params[0], CollectionUtil.ToArray(@params, 1)));
		}

		/// <summary>
		/// A suspended thread is skipped by TickAllProcess but is still rendered.
		/// </summary>
		private ScriptValue cmdSuspendThread(ScriptValue[] @params)
		{
			((ActionThreadInfo)@params[0].Instance).Running = false;
			return null;
		}

		private ScriptValue cmdResumeThread(ScriptValue[] @params)
		{
			((ActionThreadInfo)@params[0].Instance).Running = true;
			return null;
		}
		
		/// <summary>
		/// The waiter has no signal, so it ends once the given milliseconds have passed, and its
		/// result true is delivered to the script.
		/// </summary>
		private ScriptValue cmdSleep(ScriptValue[] @params)
		{
			RegisterThreadAction(new ActionWaiter(this.myTargetThread.UnregisterAction, this, null, TimeSpan.FromMilliseconds(@params[0].AsInt32())));
			return null;
		}

		private ScriptValue cmdIdle(ScriptValue[] @params)
		{
			// Without a parameter, the idle loop only waits for events.
			if (@params.Length > 0)
			{
				this.myTargetThread.Idle(@params[0]);
			}
			else
			{
				this.myTargetThread.Idle(null);
			}
			return null;
		}
		
		/// <summary>
		/// Queues the quit marker on the primary thread of the current process, which ends its idle
		/// loop once the earlier events have run.
		/// </summary>
		private ScriptValue cmdQuit(ScriptValue[] @params)
		{
			this.myTargetThread.Process.CallEventHandler(null);
			return null;
		}

		/// <summary>
		/// Waits until a timeout passes or, when given a signal, until that signal's hash is in the
		/// engine's list. GetResult reports true for a signal seen or a plain sleep, and false for
		/// a signal wait that timed out.
		/// </summary>
		private class ActionWaiter : Action, IActionResultSender
		{
			private ScriptEngine myEngine;
			private int? mySignal;
			private TimeSpan myDuration;
			private TimeSpan myTimeout;
			/// <summary>
			/// Starts true, so a wait ended by its signal reports true.
			/// </summary>
			private bool mySignaled = true;

			public ActionWaiter(UnregisterActionCallback unreg, ScriptEngine eng, int? signal, TimeSpan timeout)
				: base(unreg)
			{
				this.myEngine = eng;
				this.mySignal = signal;
				this.myTimeout = timeout;
			}

			public override void Tick(TimeSpan delta)
			{
				// Elapsed time grows by each tick's delta, and the test is strict. With 16 ms
				// ticks, a 100 ms wait ends on the seventh tick, at 112 ms.
				this.myDuration += delta;

				if (this.myDuration < this.myTimeout)
				{
					// The signal is tested only before the timeout. A signal already set when the
					// wait is requested is handled by cmdWaitForSignal without a waiter.
					if (this.mySignal.HasValue && this.myEngine.mySignals.Contains(this.mySignal.Value))
					{
						this.EndOfAction();
						return;
					}
				}
				else
				{
					// Timing out reports true for a plain sleep and false for a signal wait.
					this.mySignaled = !this.mySignal.HasValue;
					this.EndOfAction();
					return;
				}
			}
			
			public ScriptValue GetResult()
			{
				return this.mySignaled;
			}
		}

		private ScriptValue cmdRegisterEventHandler(ScriptValue[] @params)
		{
			this.myTargetThread.Process.RegisterEventHandler(@params[0].AsString(), @params[1]);
			return null;
		}

		private ScriptValue cmdUnregisterEventHandler(ScriptValue[] @params)
		{
			this.myTargetThread.Process.UnregisterEventHandler(@params[0].AsString(), @params[1]);
			return null;
		}

		/// <summary>
		/// Returns whether any process had handlers for the name. The handlers run later, when each
		/// primary thread's idle loop is on top.
		/// </summary>
		private ScriptValue cmdRaiseEvent(ScriptValue[] @params)
		{
			return this.CallEventHandler(@params[0].AsString(), CollectionUtil.ToArray(@params, 1));
		}

		/// <summary>
		/// Signals are stored by the hash code of their name and stay set until ResetSignal.
		/// Waiting does not clear them.
		/// </summary>
		private List<int> mySignals = new List<int>(64);

		private ScriptValue cmdSendSignal(ScriptValue[] @params)
		{
			// Sending an already set signal changes nothing.
			int hash = @params[0].AsString().GetHashCode();
			if (!this.mySignals.Contains(hash))
			{
				this.mySignals.Add(hash);
			}
			return null;
		}

		private ScriptValue cmdResetSignal(ScriptValue[] @params)
		{
			int hash = @params[0].AsString().GetHashCode();
			if (this.mySignals.Contains(hash))
			{
				this.mySignals.Remove(hash);
			}
			return null;
		}

		/// <summary>
		/// A set signal returns true at once. Otherwise a waiter is pushed, ncCALLCmd drops the
		/// null returned here, and the waiter's true or false later becomes the script's value.
		/// Without a second parameter, the wait has no practical limit.
		/// </summary>
		private ScriptValue cmdWaitForSignal(ScriptValue[] @params)
		{
			int key = @params[0].AsString().GetHashCode();
			if (!this.mySignals.Contains(key))
			{
				TimeSpan waitMax = TimeSpan.MaxValue;
				if (@params.Length > 1)
				{
					waitMax = TimeSpan.FromMilliseconds(@params[1].AsInt32());
				}
				ActionWaiter waiter = new ActionWaiter(this.myTargetThread.UnregisterAction, this, key, waitMax);
				this.RegisterThreadAction(waiter);
				return null;
			}
			return true;
		}

		/// <summary>
		/// Objects that implement IHasMember answer for themselves. Anything else goes through
		/// reflection, where a Type value means a static member of that type. Parameters from index
		/// 2 on are passed as arguments.
		/// </summary>
		private ScriptValue cmdGetMember(ScriptValue[] @params)
		{
			ScriptValue obj = @params[0];
			string memName = @params[1].AsString();
			if (obj.Instance is IHasMember)
			{
				ScriptValue value;
				if (((IHasMember)obj.Instance).GetMember(memName, CollectionUtil.ToArray(@params, 2), out value))
				{
					return value;
				}
				else
				{
					throw new Exception("メソッドまたは取得メンバ '" + memName + "' は、このオブジェクトには存在しません。");
				}
			}
			else
			{
				object[] args = new object[@params.Length - 2];
				for (int i = 2; i < @params.Length; i++)
				{
					args[i - 2] = @params[i].Instance;
				}
				
				ScriptValue value;
				
				if (!(obj.Instance is Type))
				{
					// 'Default' selects the default member, since InvokeMember with an empty name
					// uses the type's DefaultMemberAttribute.
					if (memName == "Default")
					{
						memName = string.Empty;
					}

					value = new ScriptValue(obj.Instance.GetType().InvokeMember(memName, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, obj.Instance, args));
				}
				else
				{
					value = new ScriptValue(((Type)obj.Instance).InvokeMember(memName, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty, null, null, args));
				}
				
				// InvokeMember writes ref and out results back into args, and those are copied to
				// parameters that arrived as variable references.
				for (int i = 2; i < @params.Length; i++)
				{
					if (IsVarRef(@params[i]))
					{
						SetToVariable(@params[i], args[i - 2]);
					}
				}
				
				return value;
			}
		}

		/// <summary>
		/// Same dispatch as cmdGetMember, but using the IHasMember setter or the reflection set
		/// flags for fields and properties. Values from index 2 on are passed along, and ref
		/// results are copied back to variable references.
		/// </summary>
		private ScriptValue cmdSetMember(ScriptValue[] @params)
		{
			ScriptValue obj = @params[0];
			string memName = @params[1].AsString();
			if (obj.Instance is IHasMember)
			{
				if (((IHasMember)obj.Instance).SetMember(memName, CollectionUtil.ToArray(@params, 2)))
				{
					return null;
				}
				else
				{
					throw new Exception("設定メンバ '" + memName + "' は、このオブジェクトには存在しません。");
				}
			}
			else
			{
				object[] args = new object[@params.Length - 2];
				for (int i = 2; i < @params.Length; i++)
				{
					args[i - 2] = @params[i].Instance;
				}
				
				if (!(obj.Instance is Type))
				{
					if (memName == "Default")
					{
						memName = string.Empty;
					}

					obj.Instance.GetType().InvokeMember(memName, System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.SetProperty, null, obj.Instance, args);
				}
				else
				{
					((Type)obj.Instance).InvokeMember(memName, System.Reflection.BindingFlags.SetField | System.Reflection.BindingFlags.SetProperty, null, null, args);
				}
				
				for (int i = 2; i < @params.Length; i++)
				{
					if (IsVarRef(@params[i]))
					{
						SetToVariable(@params[i], args[i - 2]);
					}
				}
				
				return null;
			}
		}

		private ScriptValue cmdCreateInstance(ScriptValue[] @params)
		{
			Type type = (Type)@params[0].Instance;

			object[] args = new object[@params.Length - 1];
			int index;
			for (index = 1; index < @params.Length; index++)
			{
				args[index - 1] = @params[index].Instance;
			}
			
			ScriptValue value = new ScriptValue(type.InvokeMember(null, System.Reflection.BindingFlags.CreateInstance, null, null, args));
			
			for (index = 1; index < @params.Length; index++)
			{
				if (IsVarRef(@params[index]))
				{
					SetToVariable(@params[index], args[index - 1]);
				}
			}
			
			return value;
		}

		/// <summary>
		/// Collects the Instance of each parameter, so variable references are not kept in the
		/// list.
		/// </summary>
		private ScriptValue cmdCreateList(ScriptValue[] @params)
		{
			int count = @params.Length;
			
			if (count > 0)
			{
				IList ary = CollectionUtil.CreateStdList(count);
				for (int index = 0; index < count; index++)
				{
					ary.Add(@params[index].Instance);
				}
				return new ScriptValue(ary);
			}
			else
			{
				return new ScriptValue(CollectionUtil.CreateStdList());
			}
		}

		/// <summary>
		/// Example: 3 gives a list of three nulls.
		/// </summary>
		private ScriptValue cmdCreateArrayList(ScriptValue[] @params)
		{
			int count = @params[0].AsInt32();
			
			IList ary = CollectionUtil.CreateStdList(count);
			for (int index = 0; index < count; index++)
			{
				ary.Add(null);
			}
			
			return new ScriptValue(ary);
		}

		/// <summary>
		/// Each parameter must be an IList, and items are appended in order, so [1,2] and [3] give
		/// [1,2,3].
		/// </summary>
		private ScriptValue cmdCombineList(ScriptValue[] @params)
		{
			IList ary = CollectionUtil.CreateStdList();
			
			for (int aptr = 0; aptr < @params.Length; aptr++)
			{
				IList array = (IList)@params[aptr].Instance;
				for (int index = 0; index < array.Count; index++)
				{
					ary.Add(array[index]);
				}
			}
			
			return new ScriptValue(ary);
		}

		/// <summary>
		/// Compares keys by their string forms under the invariant culture, so the int 1 and the
		/// string '1' are the same key.
		/// </summary>
		private class StringEqualityComparer : IEqualityComparer
		{
			private System.StringComparer sc;

			public StringEqualityComparer(bool ignoreCase)
			{
				if (ignoreCase)
				{
					this.sc = System.StringComparer.InvariantCultureIgnoreCase;
				}
				else
				{
					this.sc = System.StringComparer.InvariantCulture;
				}
			}

			bool IEqualityComparer.Equals(object x, object y)
			{
				return this.sc.Compare(Convert.ToString(x), Convert.ToString(y)) == 0;
			}

			int IEqualityComparer.GetHashCode(object obj)
			{
				return this.sc.GetHashCode(Convert.ToString(obj));
			}
		}

		/// <summary>
		/// An optional first parameter chooses case-insensitive keys. Without it, CollectionUtil's
		/// default comparer is used.
		/// </summary>
		private ScriptValue cmdCreateDictionary(ScriptValue[] @params)
		{
			if (@params.Length > 0)
			{
				return new ScriptValue(CollectionUtil.CreateStdDictionary(new StringEqualityComparer(@params[0].AsBoolean())));
			}

			return new ScriptValue(CollectionUtil.CreateStdDictionary());
		}

		private ScriptValue cmdDuplicateDictionary(ScriptValue[] @params)
		{
			if (@params.Length > 1)
			{
				return new ScriptValue(CollectionUtil.CreateStdDictionary((IDictionary)@params[0].Instance, new StringEqualityComparer(@params[1].AsBoolean())));
			}

			return new ScriptValue(CollectionUtil.CreateStdDictionary((IDictionary)@params[0].Instance));
		}

		/// <summary>
		/// Slot 0 of the argument array is an empty string and parameter n fills slot n, so
		/// placeholders start at {1}. Example: Format('{1}-{2}', 'a', 3) gives 'a-3'.
		/// </summary>
		private ScriptValue cmdFormat(ScriptValue[] @params)
		{
			object[] format_p = new object[@params.Length];
			format_p[0] = string.Empty;
			
			for (int index = 1; index < @params.Length; index++)
			{
				format_p[index] = @params[index].Instance;
			}

			return string.Format(@params[0].AsString(), format_p);
		}

		/// <summary>
		/// Every parameter is turned into a string and the strings are passed to the log together.
		/// </summary>
		private ScriptValue cmdTrace(ScriptValue[] @params)
		{
			string[] f_params = new string[@params.Length];
			for (int index = 0; index < f_params.Length; index++)
			{
				f_params[index] = @params[index].AsString();
			}
			Util.AppendToLog(f_params);
			return null;
		}

		/// <summary>
		/// Converts the Stopwatch timestamp to TimeSpan ticks of 100 ns. It splits the value into
		/// whole seconds and a remainder so the multiplication stays in range. Example: frequency
		/// 3,000,000 and timestamp 7,500,000 give 20,000,000 + 5,000,000 = 25,000,000 ticks, which
		/// is 2.5 s.
		/// </summary>
		private ScriptValue cmdGetClock(ScriptValue[] @params)
		{
			long timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
			long frequency = System.Diagnostics.Stopwatch.Frequency;
			return timestamp / frequency * TimeSpan.TicksPerSecond + timestamp % frequency * TimeSpan.TicksPerSecond / frequency;
		}

		private ScriptValue cmdGetElement(ScriptValue[] @params)
		{
			return new ScriptValue(Element.GetElement(@params[0].AsString()));
		}

		private ScriptValue cmdGetElements(ScriptValue[] @params)
		{
			return new ScriptValue(CollectionUtil.CreateStdList(Element.GetElements(@params[0].AsString())));
		}

		/// <summary>
		/// An Element reports its own Type, null stays null, and anything else gives the CLR type
		/// name.
		/// </summary>
		private ScriptValue cmdGetType(ScriptValue[] @params)
		{
			object value = @params[0].Instance;
			
			if (value is Element)
			{
				return ((Element)value).Type;
			}
			else if (value == null)
			{
				return null;
			}
			else
			{
				return value.GetType().ToString();
			}
		}

		/// <summary>
		/// An Element is duplicated with the tag given as a second parameter, or with its own tag.
		/// Other ICloneable values are cloned, and anything else yields null.
		/// </summary>
		private ScriptValue cmdDuplicateElement(ScriptValue[] @params)
		{
			object value = @params[0].Instance;
			
			if (value is Element)
			{
				Element e = (Element)value;
				string tag = (@params.Length == 2) ? @params[1].AsString() : e.Tag;
				return new ScriptValue(e.Duplicate(tag));
			}
			else
			{
				if (value is ICloneable)
				{
					return new ScriptValue(((ICloneable)value).Clone());
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Polls without blocking. It returns true once a thread or process has an exit code, or an
		/// Async call has completed, and false before that. A variable passed as the second
		/// parameter receives the result; for an Async call it is written on each poll, with null
		/// until the call completes.
		/// </summary>
		private ScriptValue cmdWaitForCompletion(ScriptValue[] @params)
		{
			object obj = @params[0].Instance;

			if (obj is ActionThreadInfo)
			{
				ActionThreadInfo th = (ActionThreadInfo)obj;

				ScriptValue? retval = th.ExitCode;
				if (retval.HasValue)
				{
					if (@params.Length == 2 && IsVarRef(@params[1]))
					{
						VarRef refer = (VarRef)@params[1].r;
						refer.ptr[refer.index].Instance = th.ExitCode.Value.Instance;
					}
					return true;
				}
				else
				{
					return false;
				}
			}
			else if (obj is ActionProcessInfo)
			{
				ActionProcessInfo ap = (ActionProcessInfo)obj;

				ScriptValue? retval = ap.ExitCode;
				if (retval.HasValue)
				{
					if (@params.Length == 2 && IsVarRef(@params[1]))
					{
						VarRef refer = (VarRef)@params[1].r;
						refer.ptr[refer.index].Instance = ap.ExitCode.Value.Instance;
					}
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				ScriptValue retval;
				bool result = GetAsyncCalledCommandResult(@params[0], out retval);
				
				if (@params.Length == 2 && IsVarRef(@params[1]))
				{
					VarRef refer = (VarRef)@params[1].r;
					refer.ptr[refer.index].Instance = retval.Instance;
				}
				return result;
			}
		}

		/// <summary>
		/// The previous handler returned by SetExceptionHandler is discarded here.
		/// </summary>
		private ScriptValue cmdSetExceptionHandler(ScriptValue[] @params)
		{
			this.CurrentThread.SetExceptionHandler(@params[0]);
			return null;
		}

		/// <summary>
		/// Conversion commands; each one delegates to the ScriptValue As method of the matching
		/// type.
		/// </summary>
		private ScriptValue cmdCDbl(ScriptValue[] @params)
		{
			return @params[0].AsDouble();
		}
		
		private ScriptValue cmdCSng(ScriptValue[] @params)
		{
			return @params[0].AsSingle();
		}
		
		private ScriptValue cmdCDec(ScriptValue[] @params)
		{
			return @params[0].AsDecimal();
		}
		
		private ScriptValue cmdCLng(ScriptValue[] @params)
		{
			return @params[0].AsInt64();
		}
		
		private ScriptValue cmdCInt(ScriptValue[] @params)
		{
			return @params[0].AsInt32();
		}
		
		private ScriptValue cmdCShort(ScriptValue[] @params)
		{
			return @params[0].AsInt16();
		}
		
		private ScriptValue cmdCByte(ScriptValue[] @params)
		{
			return @params[0].AsByte();
		}
		
		private ScriptValue cmdCBool(ScriptValue[] @params)
		{
			return @params[0].AsBoolean();
		}
		
		private ScriptValue cmdCStr(ScriptValue[] @params)
		{
			return @params[0].AsString();
		}

		/// <summary>
		/// Built for each mapped process. Each provider type named in myProcessors is instantiated,
		/// bound to this engine, and registered under 'AssemblyName.TypeName.Command' next to the
		/// built-in names. A duplicate name throws from Dictionary.Add.
		/// </summary>
		protected virtual IDictionary<string, CommandImpl> GetCommandMap()
		{
			Dictionary<string, CommandImpl> map = new Dictionary<string, CommandImpl>();

			foreach (KeyValuePair<System.Reflection.Assembly, IList<string>> pair in myProcessors)
			{
				foreach (string type_name in pair.Value)
				{
					// The type has to implement IHasCommand. An unknown type name gives null here
					// and fails at SetTarget.
					IHasCommand cp = (IHasCommand)pair.Key.CreateInstance(type_name);
					cp.SetTarget(this);
					foreach (KeyValuePair<string, CommandImpl> kv in cp.GetCommandMap())
					{
						map.Add(pair.Key.GetName().Name + "." + cp.GetType().Name + "." + kv.Key, kv.Value);
					}
				}
			}
			
			map.Add("GetProcedure", new CommandImpl(this.cmdGetProcedure));
			map.Add("GetArguments", new CommandImpl(this.cmdGetArguments));
			map.Add("Call", new CommandImpl(this.cmdCall));
			map.Add("PreloadScript", new CommandImpl(this.cmdPreloadScript));
			map.Add("ClearScriptCache", new CommandImpl(this.cmdClearScriptCache));
			map.Add("BeginProcess", new CommandImpl(this.cmdBeginProcess));
			map.Add("RunThread", new CommandImpl(this.cmdRunThread));
			map.Add("SuspendThread", new CommandImpl(this.cmdSuspendThread));
			map.Add("ResumeThread", new CommandImpl(this.cmdResumeThread));
			map.Add("Sleep", new CommandImpl(this.cmdSleep));
			map.Add("Idle", new CommandImpl(this.cmdIdle));
			map.Add("Quit", new CommandImpl(this.cmdQuit));
			map.Add("RegisterEventHandler", new CommandImpl(this.cmdRegisterEventHandler));
			map.Add("UnregisterEventHandler", new CommandImpl(this.cmdUnregisterEventHandler));
			map.Add("RaiseEvent", new CommandImpl(this.cmdRaiseEvent));
			map.Add("SendSignal", new CommandImpl(this.cmdSendSignal));
			map.Add("ResetSignal", new CommandImpl(this.cmdResetSignal));
			map.Add("WaitForSignal", new CommandImpl(this.cmdWaitForSignal));
			map.Add("GetMember", new CommandImpl(this.cmdGetMember));
			map.Add("SetMember", new CommandImpl(this.cmdSetMember));
			map.Add("CreateInstance", new CommandImpl(this.cmdCreateInstance));
			map.Add("CreateList", new CommandImpl(this.cmdCreateList));
			map.Add("CreateArrayList", new CommandImpl(this.cmdCreateArrayList));
			map.Add("CombineList", new CommandImpl(this.cmdCombineList));
			map.Add("CreateDictionary", new CommandImpl(this.cmdCreateDictionary));
			map.Add("DuplicateDictionary", new CommandImpl(this.cmdDuplicateDictionary));
			map.Add("Format", new CommandImpl(this.cmdFormat));
			map.Add("Trace", new CommandImpl(this.cmdTrace));
			map.Add("GetClock", new CommandImpl(this.cmdGetClock));
			map.Add("GetElement", new CommandImpl(this.cmdGetElement));
			map.Add("GetElements", new CommandImpl(this.cmdGetElements));
			map.Add("GetType", new CommandImpl(this.cmdGetType));
			map.Add("DuplicateElement", new CommandImpl(this.cmdDuplicateElement));
			map.Add("WaitForCompletion", new CommandImpl(this.cmdWaitForCompletion));
			map.Add("SetExceptionHandler", new CommandImpl(this.cmdSetExceptionHandler));
			map.Add("CDbl", new CommandImpl(this.cmdCDbl));
			map.Add("CSng", new CommandImpl(this.cmdCSng));
			map.Add("CDec", new CommandImpl(this.cmdCDec));
			map.Add("CLng", new CommandImpl(this.cmdCLng));
			map.Add("CInt", new CommandImpl(this.cmdCInt));
			map.Add("CShort", new CommandImpl(this.cmdCShort));
			map.Add("CByte", new CommandImpl(this.cmdCByte));
			map.Add("CBool", new CommandImpl(this.cmdCBool));
			map.Add("CStr", new CommandImpl(this.cmdCStr));
			return map;
		}
		
		/// <summary>
		/// Builds a multi-line message naming the module, the procedure (a '!' name is shown as the
		/// module initializer), the unresolved name and the cause. The causes are 0 unknown
		/// command, 1 unknown procedure, 2 neither command nor procedure, and 3 ambiguous
		/// procedure.
		/// </summary>
		private void ThrowLinkError(RuntimeProcedureInfo rpi, string name, int cause)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.AppendLine("リンクに失敗しました。");
			sb.Append("モジュール : ");
			sb.AppendLine(rpi.code.Module.FilePath);
			sb.Append("プロシージャ : ");
			if (!rpi.code.Name.StartsWith("!"))
			{
				sb.AppendLine(rpi.code.Name);
			}
			else
			{
				sb.AppendLine("モジュール イニシャライザ");
			}
			sb.Append("対象 : ");
			sb.AppendLine(name);
			sb.Append("報告 : ");
			switch (cause)
			{
				case 0:
					sb.Append("コマンドが定義されていません。");
					break;
				case 1:
					sb.Append("プロシージャが定義されていません。");
					break;
				case 2:
					sb.Append("コマンドまたはプロシージャが定義されていません。");
					break;
				case 3:
					sb.Append("プロシージャを特定できません。");
					break;
			}
			throw new Exception(sb.ToString());
		}

		/// <summary>
		/// Turns each ScriptCommand into a NativeCommandInfo. It picks the handler, rewrites
		/// Argument1 for argument and global addressing, wraps literals in ScriptValues, and binds
		/// CALL targets, so the interpreter does no name lookups at run time. Link errors throw
		/// while the process is being created.
		/// </summary>
		private RuntimeProcedureInfo CompileProcedure(RuntimeProcedureInfo rpi, int globalOffset, IDictionary<string, CommandImpl> cmdmap, IDictionary<string, RuntimeProcedureInfo> rpis)
		{
			ProcedureInfo proc = rpi.code;
			
			foreach (ScriptCommand code in proc.Lines)
			{
				NativeCommandImpl impl = null;
				// Argument1 is a slot index or count for most opcodes, and Argument2 carries
				// names, literals or debug data.
				int arg1 = (int)code.Argument1;
				object arg2 = code.Argument2;
				
				switch (code.Opcode)
				{
					case Opcodes.DBG: {
							impl = new NativeCommandImpl(ncDBG);
						} break;
					case Opcodes.CALL:
					{
						string name = (string)arg2;
						
						int dotAt = name.IndexOf('.');

						if (dotAt != -1)
						{
							// Engine.Command
							// Async.Command
							// NamespaceRoot.Proc

							string fore = name.Substring(0, dotAt);
							string post = name.Substring(dotAt + 1);
							
							// Dotted names are tried in this order: the Engine prefix, then Async,
							// then a namespace root of the module, and last the full dotted name
							// as a command. The last step covers provider commands such as
							// 'Asm.Type.Cmd'.
							if (Util.CaseInsensitiveEquals(fore, "Engine"))
							{
								CommandImpl cmd;
								if (cmdmap.TryGetValue(post, out cmd))
								{
									impl = new NativeCommandImpl(ncCALLCmd);
									// The third value tells ncCALLCmd to run the command
									// synchronously (false) or through Async (true).
									arg2 = new object[] { post, cmd, false };
								}
								else
								{
									this.ThrowLinkError(rpi, post, 0);
								}
							}
							else if (Util.CaseInsensitiveEquals(fore, "Async"))
							{
								CommandImpl cmd;
								if (cmdmap.TryGetValue(post, out cmd))
								{
									impl = new NativeCommandImpl(ncCALLCmd);
									arg2 = new object[] { post, cmd, true };
								}
								else
								{
									this.ThrowLinkError(rpi, post, 0);
								}
							}
							else
							{
								ModuleInfo nsroot = null;
								if (proc.Module.ModRootNs.TryGetValue(fore, out nsroot))
								{
									RuntimeProcedureInfo prc;
									// Procedures of a namespace root are keyed by that module's
									// hash.
									if (rpis.TryGetValue(nsroot.GetHashCode() + "." + post, out prc))
									{
										impl = new NativeCommandImpl(ncCALLProc);
										arg2 = new object[] { post, prc };
									}
									else
									{
										this.ThrowLinkError(rpi, post, 1);
									}
								}
								else
								{
									// try global
									if (impl == null)
									{
										CommandImpl cmd;
										if (cmdmap.TryGetValue(name, out cmd))
										{
											impl = new NativeCommandImpl(ncCALLCmd);
											arg2 = new object[] { name, cmd, false };
										}
										else
										{
											this.ThrowLinkError(rpi, name, 2);
										}
									}
								}
							}
						}
						else
						{
							// Command
							// Proc
							
							RuntimeProcedureInfo targetProc;
							// Undotted names are looked up in the own module first, then in each
							// referenced module, where two matches are ambiguous, and last as a
							// command.
							if (rpis.TryGetValue(proc.Module.GetHashCode() + "." + name, out targetProc))
							{
								impl = new NativeCommandImpl(ncCALLProc);
								arg2 = new object[] { name, targetProc };
							}
							else
							{
								foreach (ModuleInfo sr in proc.Module.GetReferences())
								{
									RuntimeProcedureInfo targetProc2;
									if (rpis.TryGetValue(sr.GetHashCode() + "." + name, out targetProc2))
									{
										if (impl == null)
										{
											impl = new NativeCommandImpl(ncCALLProc);
											arg2 = new object[] { name, targetProc2 };
										}
										else
										{
											this.ThrowLinkError(rpi, name, 3);
										}
									}
								}
								
								if (impl == null)
								{
									CommandImpl cmd;
									if (cmdmap.TryGetValue(name, out cmd))
									{
										impl = new NativeCommandImpl(ncCALLCmd);
										arg2 = new object[] { name, cmd, false };
									}
									else
									{
										this.ThrowLinkError(rpi, name, 2);
									}
								}
							}
						}
					} break;
					case Opcodes.RET: {
							// A non-zero Argument1 selects ncRET. Zero selects ncRETNull, which
							// discards the returned value after it has been delivered.
							if (arg1 != 0)
							{
								impl = new NativeCommandImpl(ncRET);
							}
							else
							{
								impl = new NativeCommandImpl(ncRETNull);
							}
						} break;
					case Opcodes.JMP: {
							impl = new NativeCommandImpl(ncJMP);
						} break;
					case Opcodes.JZ: {
							impl = new NativeCommandImpl(ncJZ);
						} break;
					case Opcodes.JNZ: {
							impl = new NativeCommandImpl(ncJNZ);
						} break;
					case Opcodes.POP: {
							impl = new NativeCommandImpl(ncPOP);
						} break;
					case Opcodes.LDL: {
							impl = new NativeCommandImpl(ncLDL);
						} break;
					// Argument n maps to local offset -(n+4), so n 0 gives -4, the BP-4 slot where
					// EnterProcedure keeps the first argument. The other xA forms below use the
					// same mapping with the local handlers.
					case Opcodes.LDA: {
							impl = new NativeCommandImpl(ncLDL);
							arg1 = -(arg1 + 4);
						} break;
					// Global indexes are relative to the module; adding globalOffset turns them
					// into indexes into the process's shared storage. The other xG forms below do
					// the same.
					case Opcodes.LDG: {
							impl = new NativeCommandImpl(ncLDG);
							arg1 += globalOffset;
						} break;
					// Literals are wrapped once here so the handler can push them unchanged. The
					// other xI forms below do the same.
					case Opcodes.LDI: {
							impl = new NativeCommandImpl(ncLDI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.STL: {
							impl = new NativeCommandImpl(ncSTL);
						} break;
					case Opcodes.STA: {
							impl = new NativeCommandImpl(ncSTL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.STG: {
							impl = new NativeCommandImpl(ncSTG);
							arg1 += globalOffset;
						} break;
					case Opcodes.NEG: {
							impl = new NativeCommandImpl(ncNEG);
						} break;
					case Opcodes.ADD: {
							impl = new NativeCommandImpl(ncADD);
						} break;
					case Opcodes.ADDL: {
							impl = new NativeCommandImpl(ncADDL);
						} break;
					case Opcodes.ADDA: {
							impl = new NativeCommandImpl(ncADDL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.ADDG: {
							impl = new NativeCommandImpl(ncADDG);
							arg1 += globalOffset;
						} break;
					case Opcodes.ADDI: {
							impl = new NativeCommandImpl(ncADDI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.SUB: {
							impl = new NativeCommandImpl(ncSUB);
						} break;
					case Opcodes.SUBL: {
							impl = new NativeCommandImpl(ncSUBL);
						} break;
					case Opcodes.SUBA: {
							impl = new NativeCommandImpl(ncSUBL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.SUBG: {
							impl = new NativeCommandImpl(ncSUBG);
							arg1 += globalOffset;
						} break;
					case Opcodes.SUBI: {
							impl = new NativeCommandImpl(ncSUBI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.MUL: {
							impl = new NativeCommandImpl(ncMUL);
						} break;
					case Opcodes.MULL: {
							impl = new NativeCommandImpl(ncMULL);
						} break;
					case Opcodes.MULA: {
							impl = new NativeCommandImpl(ncMULL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.MULG: {
							impl = new NativeCommandImpl(ncMULG);
							arg1 += globalOffset;
						} break;
					case Opcodes.MULI: {
							impl = new NativeCommandImpl(ncMULI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.DIV: {
							impl = new NativeCommandImpl(ncDIV);
						} break;
					case Opcodes.DIVL: {
							impl = new NativeCommandImpl(ncDIVL);
						} break;
					case Opcodes.DIVA: {
							impl = new NativeCommandImpl(ncDIVL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.DIVG: {
							impl = new NativeCommandImpl(ncDIVG);
							arg1 += globalOffset;
						} break;
					case Opcodes.DIVI: {
							impl = new NativeCommandImpl(ncDIVI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.REM: {
							impl = new NativeCommandImpl(ncREM);
						} break;
					case Opcodes.REML: {
							impl = new NativeCommandImpl(ncREML);
						} break;
					case Opcodes.REMA: {
							impl = new NativeCommandImpl(ncREML);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.REMG: {
							impl = new NativeCommandImpl(ncREMG);
							arg1 += globalOffset;
						} break;
					case Opcodes.REMI: {
							impl = new NativeCommandImpl(ncREMI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.SAL: {
							impl = new NativeCommandImpl(ncSAL);
						} break;
					case Opcodes.SALL: {
							impl = new NativeCommandImpl(ncSALL);
						} break;
					case Opcodes.SALA: {
							impl = new NativeCommandImpl(ncSALL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.SALG: {
							impl = new NativeCommandImpl(ncSALG);
							arg1 += globalOffset;
						} break;
					case Opcodes.SALI: {
							impl = new NativeCommandImpl(ncSALI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.SAR: {
							impl = new NativeCommandImpl(ncSAR);
						} break;
					case Opcodes.SARL: {
							impl = new NativeCommandImpl(ncSARL);
						} break;
					case Opcodes.SARA: {
							impl = new NativeCommandImpl(ncSARL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.SARG: {
							impl = new NativeCommandImpl(ncSARG);
							arg1 += globalOffset;
						} break;
					case Opcodes.SARI: {
							impl = new NativeCommandImpl(ncSARI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.NOT: {
							impl = new NativeCommandImpl(ncNOT);
						} break;
					case Opcodes.AND: {
							impl = new NativeCommandImpl(ncAND);
						} break;
					case Opcodes.ANDL: {
							impl = new NativeCommandImpl(ncANDL);
						} break;
					case Opcodes.ANDA: {
							impl = new NativeCommandImpl(ncANDL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.ANDG: {
							impl = new NativeCommandImpl(ncANDG);
							arg1 += globalOffset;
						} break;
					case Opcodes.ANDI: {
							impl = new NativeCommandImpl(ncANDI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.OR: {
							impl = new NativeCommandImpl(ncOR);
						} break;
					case Opcodes.ORL: {
							impl = new NativeCommandImpl(ncORL);
						} break;
					case Opcodes.ORA: {
							impl = new NativeCommandImpl(ncORL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.ORG: {
							impl = new NativeCommandImpl(ncORG);
							arg1 += globalOffset;
						} break;
					case Opcodes.ORI: {
							impl = new NativeCommandImpl(ncORI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.XOR: {
							impl = new NativeCommandImpl(ncXOR);
						} break;
					case Opcodes.XORL: {
							impl = new NativeCommandImpl(ncXORL);
						} break;
					case Opcodes.XORA: {
							impl = new NativeCommandImpl(ncXORL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.XORG: {
							impl = new NativeCommandImpl(ncXORG);
							arg1 += globalOffset;
						} break;
					case Opcodes.XORI: {
							impl = new NativeCommandImpl(ncXORI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.EQ: {
							impl = new NativeCommandImpl(ncEQ);
						} break;
					case Opcodes.EQL: {
							impl = new NativeCommandImpl(ncEQL);
						} break;
					case Opcodes.EQA: {
							impl = new NativeCommandImpl(ncEQL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.EQG: {
							impl = new NativeCommandImpl(ncEQG);
							arg1 += globalOffset;
						} break;
					case Opcodes.EQI: {
							impl = new NativeCommandImpl(ncEQI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.NE: {
							impl = new NativeCommandImpl(ncNE);
						} break;
					case Opcodes.NEL: {
							impl = new NativeCommandImpl(ncNEL);
						} break;
					case Opcodes.NEA: {
							impl = new NativeCommandImpl(ncNEL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.NEGC: {
							impl = new NativeCommandImpl(ncNEGC);
							arg1 += globalOffset;
						} break;
					case Opcodes.NEI: {
							impl = new NativeCommandImpl(ncNEI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.LT: {
							impl = new NativeCommandImpl(ncLT);
						} break;
					case Opcodes.LTL: {
							impl = new NativeCommandImpl(ncLTL);
						} break;
					case Opcodes.LTA: {
							impl = new NativeCommandImpl(ncLTL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.LTG: {
							impl = new NativeCommandImpl(ncLTG);
							arg1 += globalOffset;
						} break;
					case Opcodes.LTI: {
							impl = new NativeCommandImpl(ncLTI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.GT: {
							impl = new NativeCommandImpl(ncGT);
						} break;
					case Opcodes.GTL: {
							impl = new NativeCommandImpl(ncGTL);
						} break;
					case Opcodes.GTA: {
							impl = new NativeCommandImpl(ncGTL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.GTG: {
							impl = new NativeCommandImpl(ncGTG);
							arg1 += globalOffset;
						} break;
					case Opcodes.GTI: {
							impl = new NativeCommandImpl(ncGTI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.LE: {
							impl = new NativeCommandImpl(ncLE);
						} break;
					case Opcodes.LEL: {
							impl = new NativeCommandImpl(ncLEL);
						} break;
					case Opcodes.LEA: {
							impl = new NativeCommandImpl(ncLEL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.LEG: {
							impl = new NativeCommandImpl(ncLEG);
							arg1 += globalOffset;
						} break;
					case Opcodes.LEI: {
							impl = new NativeCommandImpl(ncLEI);
							arg2 = new ScriptValue(arg2);
						} break;
					case Opcodes.GE: {
							impl = new NativeCommandImpl(ncGE);
						} break;
					case Opcodes.GEL: {
							impl = new NativeCommandImpl(ncGEL);
						} break;
					case Opcodes.GEA: {
							impl = new NativeCommandImpl(ncGEL);
							arg1 = -(arg1 + 4);
						} break;
					case Opcodes.GEG: {
							impl = new NativeCommandImpl(ncGEG);
							arg1 += globalOffset;
						} break;
					case Opcodes.GEI: {
							impl = new NativeCommandImpl(ncGEI);
							arg2 = new ScriptValue(arg2);
						} break;
					// Any other opcode becomes a no-op. Each source line then still yields exactly
					// one instruction, so jump targets stay aligned with the list.
					default: {
							impl = new NativeCommandImpl(ncNOP);
						} break;
				}
				
				NativeCommandInfo info = new NativeCommandInfo();
				info.IMPL = impl;
				info.ARG1 = arg1;
				info.ARG2 = arg2;
				// CP ends an instruction batch in GetNextCommand. It relies on CALL through JNZ
				// lying contiguously in the Opcodes enum.
				info.CP = (code.Opcode >= Opcodes.CALL && code.Opcode <= Opcodes.JNZ);
				rpi.info.Add(info);
			}
			
			return rpi;
		}

		/// <summary>
		/// Builds the command map once and maps the module tree, starting from the root.
		/// </summary>
		private Dictionary<string, RuntimeProcedureInfo> MapModuleToRuntimeSpace(ModuleInfo mod, out int globalAreaSize)
		{
			globalAreaSize = 0;

			Dictionary<string, RuntimeProcedureInfo> rpis = new Dictionary<string, RuntimeProcedureInfo>();
			
			MapModuleToRuntimeSpace(mod, rpis, GetCommandMap(), ref globalAreaSize);
			
			return rpis;
		}

		/// <summary>
		/// Registers the module's initializer and procedures, maps referenced modules that are not
		/// yet registered, compiles this module, and then reserves its globals. Referenced modules
		/// therefore get the lower global indexes. Example: root R with 2 globals referencing A
		/// with 3 gives A offset 0 (slots 0 to 2), R offset 3 (slots 3 to 4), and 5 in total.
		/// </summary>
		private void MapModuleToRuntimeSpace(ModuleInfo mod, Dictionary<string, RuntimeProcedureInfo> rpis, IDictionary<string, CommandImpl> cmdmap, ref int globalAreaSize)
		{
			RuntimeProcedureInfo rpi;
			
			rpi = new RuntimeProcedureInfo(mod.GetGlobalInitializer());
			// The '!' prefix marks initializers for the ActionProcessInfo constructor and is also
			// the already-mapped test below.
			rpis.Add("!" + rpi.code.Module.GetHashCode(), rpi);
			
			foreach (KeyValuePair<string, ProcedureInfo> pair in mod.GetProcedures())
			{
				rpi = new RuntimeProcedureInfo(pair.Value);
				rpis.Add(rpi.code.Module.GetHashCode() + "." + rpi.code.Name, rpi);
			}
			
			// 自身を登録してから参照先を割り当てる (相互参照でも再帰が止まり、参照先の初期化が先に走る)
			foreach (ModuleInfo incl in mod.GetReferences())
			{
				if (!rpis.ContainsKey("!" + incl.GetHashCode()))
				{
					this.MapModuleToRuntimeSpace(incl, rpis, cmdmap, ref globalAreaSize);
				}
			}
			
			// Compiling after the references are mapped lets calls into them resolve. A module
			// still being mapped further up the recursion registered its procedures first, so
			// mutual calls also link.
			foreach (RuntimeProcedureInfo gpi in rpis.Values)
			{
				if (gpi.code.Module == mod)
				{
					this.CompileProcedure(gpi, globalAreaSize, cmdmap, rpis);
				}
			}
			
			// Reserved after compiling, so globalAreaSize equalled this module's offset while its
			// code was compiled.
			globalAreaSize += mod.GetGlobalVariableCount();
		}

		/// <summary>
		/// One compiled instruction: IMPL is its handler, ARG1 and ARG2 are its prepared operands,
		/// and CP tells whether it ends a batch.
		/// </summary>
		internal class NativeCommandInfo
		{
			public NativeCommandImpl IMPL;
			public int ARG1;
			public object ARG2;
			public bool CP;
		}		
		internal delegate void NativeCommandImpl(ActionThreadInfo ati, int arg1, object arg2);

		/// <summary>
		/// Subcode 0 updates the trace line from arg2[0]; other subcodes do nothing.
		/// </summary>
		private static void ncDBG(ActionThreadInfo ati, int arg1, object _arg2)
		{
			object[] arg2 = (object[])_arg2;
			switch (arg1)
			{
				case 0:
					{
						ati.SetCurrentLineNumber((int)arg2[0]);
						break;
					}
			}
		}

		/// <summary>
		/// Pops arg1 parameters, with p[0] being the value that was on top. A synchronous command
		/// gets a call stack entry. If it leaves the top action unchanged, the entry is dropped and
		/// its return value pushed. If it pushed an action or entered a procedure, the entry stays
		/// until that action ends, and the result arrives through UnregisterAction instead.
		/// </summary>
		private static void ncCALLCmd(ActionThreadInfo ati, int arg1, object _arg2)
		{
			object[] arg2 = (object[])_arg2;
			string name = (string)arg2[0];
			CommandImpl impl = (CommandImpl)arg2[1];
			bool splitThread = (bool)arg2[2];

			ScriptValue[] p = new ScriptValue[arg1];
			for (int i = 0; i < arg1; i++)
			{
				p[i] = ati.Pop();
			}
			
			if (!splitThread)
			{
				ati.PushCallee(name);
				Action lastAction = ati.CurrentAction;
				ScriptValue retval = impl(p);
				if (object.ReferenceEquals(lastAction, ati.CurrentAction))
				{
					ati.PopCallee();
					ati.Push(retval);
				}
			}
			else
			{
				// Async commands start through the delegate's BeginInvoke and run off the script
				// thread. The pushed pair is what WaitForCompletion polls.
				ati.Push(new ScriptValue(new KeyValuePair<IAsyncResult, CommandImpl>(impl.BeginInvoke(p, null, null), impl)));
			}
		}

		/// <summary>
		/// The argument values are already on the stack, and arg1 tells EnterProcedure how many to
		/// frame.
		/// </summary>
		private static void ncCALLProc(ActionThreadInfo ati, int arg1, object _arg2)
		{
			object[] arg2 = (object[])_arg2;
			RuntimeProcedureInfo rpi = (RuntimeProcedureInfo)arg2[1];
			ati.EnterProcedureFromScript(rpi, arg1);
		}
		
		/// <summary>
		/// Rebuilding the value from Instance drops its VarRef, so the caller receives a value
		/// instead of a reference into the frame ExitProcedure is releasing.
		/// </summary>
		private static void ncRET(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.ExitProcedure(new ScriptValue(ati.Pop().Instance));
		}

		/// <summary>
		/// The value popped first is passed as the return value. After ExitProcedure has delivered
		/// it to the calling procedure's stack, the second Pop removes it again, so the call leaves
		/// no value there.
		/// </summary>
		private static void ncRETNull(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.ExitProcedure(ati.Pop());
			ati.Pop();
		}

		private static void ncJMP(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.GoNext(arg1);
		}

		/// <summary>
		/// The condition is consumed whether the jump is taken or not; the same holds for ncJNZ.
		/// </summary>
		private static void ncJZ(ActionThreadInfo ati, int arg1, object arg2)
		{
			if (ati.Pop().AsInt32() == 0)
			{
				ati.GoNext(arg1);
			}
		}

		private static void ncJNZ(ActionThreadInfo ati, int arg1, object arg2)
		{
			if (ati.Pop().AsInt32() != 0)
			{
				ati.GoNext(arg1);
			}
		}

		private static void ncPOP(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.Pop();
		}

		/// <summary>
		/// Also runs LDA, whose negative offset reads an argument.
		/// </summary>
		private static void ncLDL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.Push(ati.FastGetLocalValue(arg1));
		}

		private static void ncLDG(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.Push(ati.Process.FastGetValue(arg1));
		}

		private static void ncLDI(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.Push((ScriptValue)arg2);
		}

		/// <summary>
		/// Also runs STA. With a negative offset it stores into an argument, which reaches the
		/// caller's variable when the argument was passed by reference.
		/// </summary>
		private static void ncSTL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.FastSetLocalValue(arg1, ati.Pop());
		}

		private static void ncSTG(ActionThreadInfo ati, int arg1, object arg2)
		{
			ati.Process.FastSetValue(arg1, ati.Pop());
		}

		/// <summary>
		/// Keeps the operand's type for double, float, decimal, long and int. C# negation promotes
		/// short and byte, so -(short)5 is pushed as the int -5, and a byte also yields an int.
		/// </summary>
		private static void ncNEG(ActionThreadInfo ati, int arg1, object arg2)
		{
			object oneside = ati.Pop().Instance;
			
			if (oneside is double)
			{
				ati.Push(-Convert.ToDouble(oneside));
			}
			else if (oneside is float)
			{
				ati.Push(-Convert.ToSingle(oneside));
			}
			else if (oneside is decimal)
			{
				ati.Push(-Convert.ToDecimal(oneside));
			}
			else if (oneside is long)
			{
				ati.Push(-Convert.ToInt64(oneside));
			}
			else if (oneside is int)
			{
				ati.Push(-Convert.ToInt32(oneside));
			}
			else if (oneside is short)
			{
				ati.Push(-Convert.ToInt16(oneside));
			}
			else if (oneside is byte)
			{
				ati.Push(-Convert.ToByte(oneside));
			}
			else
			{
				throw new Exception("符号反転できない値です。");
			}
		}

		/// <summary>
		/// v1 is the left operand and v2 the right. A string on either side concatenates. Otherwise
		/// the first type in the order double, float, decimal, long, int, short, byte found on
		/// either side decides the arithmetic. Example: 1 + 2.5 gives the double 3.5, 'a' + 1 gives
		/// 'a1', and null + 2 takes the int path, where Convert.ToInt32(null) is 0, giving 2.
		/// </summary>
		private static void ADDImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;
			
			if (twoside is string || oneside is string)
			{
				ati.Push(Convert.ToString(twoside) + Convert.ToString(oneside));
			}
			else if (twoside is double || oneside is double)
			{
				ati.Push(Convert.ToDouble(twoside) + Convert.ToDouble(oneside));
			}
			else if (twoside is float || oneside is float)
			{
				ati.Push(Convert.ToSingle(twoside) + Convert.ToSingle(oneside));
			}
			else if (twoside is decimal || oneside is decimal)
			{
				ati.Push(Convert.ToDecimal(twoside) + Convert.ToDecimal(oneside));
			}
			else if (twoside is long || oneside is long)
			{
				ati.Push(Convert.ToInt64(twoside) + Convert.ToInt64(oneside));
			}
			else if (twoside is int || oneside is int)
			{
				ati.Push(Convert.ToInt32(twoside) + Convert.ToInt32(oneside));
			}
			else if (twoside is short || oneside is short)
			{
				// C# adds short and byte values as int, so these sums are pushed as int.
				ati.Push(Convert.ToInt16(twoside) + Convert.ToInt16(oneside));
			}
			else if (twoside is byte || oneside is byte)
			{
				ati.Push(Convert.ToByte(twoside) + Convert.ToByte(oneside));
			}
			else
			{
				throw new Exception("加算できない値です。");
			}
		}

		/// <summary>
		/// The right operand is on top, so it is popped first.
		/// </summary>
		private static void ncADD(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			ADDImpl(ati, twoside, oneside);
		}

		private static void ncADDL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ADDImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncADDG(ActionThreadInfo ati, int arg1, object arg2)
		{
			ADDImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncADDI(ActionThreadInfo ati, int arg1, object arg2)
		{
			ADDImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Uses the same type order as ADDImpl, without the string case: 5 - 7.0 gives the double
		/// -2.0.
		/// </summary>
		private static void SUBImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;
			
			if (twoside is double || oneside is double)
			{
				ati.Push(Convert.ToDouble(twoside) - Convert.ToDouble(oneside));
			}
			else if (twoside is float || oneside is float)
			{
				ati.Push(Convert.ToSingle(twoside) - Convert.ToSingle(oneside));
			}
			else if (twoside is decimal || oneside is decimal)
			{
				ati.Push(Convert.ToDecimal(twoside) - Convert.ToDecimal(oneside));
			}
			else if (twoside is long || oneside is long)
			{
				ati.Push(Convert.ToInt64(twoside) - Convert.ToInt64(oneside));
			}
			else if (twoside is int || oneside is int)
			{
				ati.Push(Convert.ToInt32(twoside) - Convert.ToInt32(oneside));
			}
			else if (twoside is short || oneside is short)
			{
				ati.Push(Convert.ToInt16(twoside) - Convert.ToInt16(oneside));
			}
			else if (twoside is byte || oneside is byte)
			{
				ati.Push(Convert.ToByte(twoside) - Convert.ToByte(oneside));
			}
			else
			{
				throw new Exception("減算できない値です。");
			}
		}

		private static void ncSUB(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			SUBImpl(ati, twoside, oneside);
		}

		private static void ncSUBL(ActionThreadInfo ati, int arg1, object arg2)
		{
			SUBImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncSUBG(ActionThreadInfo ati, int arg1, object arg2)
		{
			SUBImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncSUBI(ActionThreadInfo ati, int arg1, object arg2)
		{
			SUBImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Uses the same type order as SUBImpl, so an int times a long is computed as long.
		/// </summary>
		private static void MULImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;
			
			if (twoside is double || oneside is double)
			{
				ati.Push(Convert.ToDouble(twoside) * Convert.ToDouble(oneside));
			}
			else if (twoside is float || oneside is float)
			{
				ati.Push(Convert.ToSingle(twoside) * Convert.ToSingle(oneside));
			}
			else if (twoside is decimal || oneside is decimal)
			{
				ati.Push(Convert.ToDecimal(twoside) * Convert.ToDecimal(oneside));
			}
			else if (twoside is long || oneside is long)
			{
				ati.Push(Convert.ToInt64(twoside) * Convert.ToInt64(oneside));
			}
			else if (twoside is int || oneside is int)
			{
				ati.Push(Convert.ToInt32(twoside) * Convert.ToInt32(oneside));
			}
			else if (twoside is short || oneside is short)
			{
				ati.Push(Convert.ToInt16(twoside) * Convert.ToInt16(oneside));
			}
			else if (twoside is byte || oneside is byte)
			{
				ati.Push(Convert.ToByte(twoside) * Convert.ToByte(oneside));
			}
			else
			{
				throw new Exception("乗算できない値です。");
			}
		}

		private static void ncMUL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			MULImpl(ati, twoside, oneside);
		}

		private static void ncMULL(ActionThreadInfo ati, int arg1, object arg2)
		{
			MULImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncMULG(ActionThreadInfo ati, int arg1, object arg2)
		{
			MULImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncMULI(ActionThreadInfo ati, int arg1, object arg2)
		{
			MULImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Integer division truncates toward zero, so 7 / 2 gives 3 and -7 / 2 gives -3. An integer
		/// divisor of 0, null included, throws DivideByZeroException, which TickAllProcess passes
		/// to Terminate. 1.0 / 0 gives infinity.
		/// </summary>
		private static void DIVImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;
			
			if (twoside is double || oneside is double)
			{
				ati.Push(Convert.ToDouble(twoside) / Convert.ToDouble(oneside));
			}
			else if (twoside is float || oneside is float)
			{
				ati.Push(Convert.ToSingle(twoside) / Convert.ToSingle(oneside));
			}
			else if (twoside is decimal || oneside is decimal)
			{
				ati.Push(Convert.ToDecimal(twoside) / Convert.ToDecimal(oneside));
			}
			else if (twoside is long || oneside is long)
			{
				ati.Push(Convert.ToInt64(twoside) / Convert.ToInt64(oneside));
			}
			else if (twoside is int || oneside is int)
			{
				ati.Push(Convert.ToInt32(twoside) / Convert.ToInt32(oneside));
			}
			else if (twoside is short || oneside is short)
			{
				ati.Push(Convert.ToInt16(twoside) / Convert.ToInt16(oneside));
			}
			else if (twoside is byte || oneside is byte)
			{
				ati.Push(Convert.ToByte(twoside) / Convert.ToByte(oneside));
			}
			else
			{
				throw new Exception("除算できない値です。");
			}
		}

		private static void ncDIV(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			DIVImpl(ati, twoside, oneside);
		}

		private static void ncDIVL(ActionThreadInfo ati, int arg1, object arg2)
		{
			DIVImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}
		
		private static void ncDIVG(ActionThreadInfo ati, int arg1, object arg2)
		{
			DIVImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncDIVI(ActionThreadInfo ati, int arg1, object arg2)
		{
			DIVImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// The sign follows the left operand: -7 % 3 gives -1 and 7 % -3 gives 1.
		/// </summary>
		private static void REMImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;
			
			if (twoside is double || oneside is double)
			{
				ati.Push(Convert.ToDouble(twoside) % Convert.ToDouble(oneside));
			}
			else if (twoside is float || oneside is float)
			{
				ati.Push(Convert.ToSingle(twoside) % Convert.ToSingle(oneside));
			}
			else if (twoside is decimal || oneside is decimal)
			{
				ati.Push(Convert.ToDecimal(twoside) % Convert.ToDecimal(oneside));
			}
			else if (twoside is long || oneside is long)
			{
				ati.Push(Convert.ToInt64(twoside) % Convert.ToInt64(oneside));
			}
			else if (twoside is int || oneside is int)
			{
				ati.Push(Convert.ToInt32(twoside) % Convert.ToInt32(oneside));
			}
			else if (twoside is short || oneside is short)
			{
				ati.Push(Convert.ToInt16(twoside) % Convert.ToInt16(oneside));
			}
			else if (twoside is byte || oneside is byte)
			{
				ati.Push(Convert.ToByte(twoside) % Convert.ToByte(oneside));
			}
			else
			{
				throw new Exception("剰余算できない値です。");
			}
		}
		
		private static void ncREM(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			REMImpl(ati, twoside, oneside);
		}

		private static void ncREML(ActionThreadInfo ati, int arg1, object arg2)
		{
			REMImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}
		
		private static void ncREMG(ActionThreadInfo ati, int arg1, object arg2)
		{
			REMImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncREMI(ActionThreadInfo ati, int arg1, object arg2)
		{
			REMImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Only the left value's type matters, and the count is converted with AsInt32. C# masks
		/// the count to five bits for int and six for long, so an int 1 shifted by 33 gives 2.
		/// Short and byte values are shifted as int.
		/// </summary>
		private static void SALImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object one = v1.Instance;
			int count = v2.AsInt32();

			if (one is long)
			{
				ati.Push(Convert.ToInt64(one) << count);
			}
			else if (one is int)
			{
				ati.Push(Convert.ToInt32(one) << count);
			}
			else if (one is short)
			{
				ati.Push(Convert.ToInt16(one) << count);
			}
			else if (one is byte)
			{
				ati.Push(Convert.ToByte(one) << count);
			}
			else
			{
				throw new Exception("左シフトできない値です。");
			}
		}

		private static void ncSAL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			SALImpl(ati, twoside, oneside);
		}
		
		private static void ncSALL(ActionThreadInfo ati, int arg1, object arg2)
		{
			SALImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}
		
		private static void ncSALG(ActionThreadInfo ati, int arg1, object arg2)
		{
			SALImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncSALI(ActionThreadInfo ati, int arg1, object arg2)
		{
			SALImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Sign-preserving for signed types, so an int -8 shifted right by 1 gives -4. The same
		/// count masking applies as for left shifts.
		/// </summary>
		private static void SARImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object one = v1.Instance;
			int count = v2.AsInt32();

			if (one is long)
			{
				ati.Push(Convert.ToInt64(one) >> count);
			}
			else if (one is int)
			{
				ati.Push(Convert.ToInt32(one) >> count);
			}
			else if (one is short)
			{
				ati.Push(Convert.ToInt16(one) >> count);
			}
			else if (one is byte)
			{
				ati.Push(Convert.ToByte(one) >> count);
			}
			else
			{
				throw new Exception("右シフトできない値です。");
			}
		}

		private static void ncSAR(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			SARImpl(ati, twoside, oneside);
		}
		
		private static void ncSARL(ActionThreadInfo ati, int arg1, object arg2)
		{
			SARImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}
		
		private static void ncSARG(ActionThreadInfo ati, int arg1, object arg2)
		{
			SARImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncSARI(ActionThreadInfo ati, int arg1, object arg2)
		{
			SARImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static bool IsInteger(object o)
		{
			return (o is int || o is long || o is short || o is byte);
		}

		/// <summary>
		/// Integers get the bitwise complement and bools the logical negation. ~ on short and byte
		/// yields int, so the byte 0 becomes the int -1.
		/// </summary>
		private static void ncNOT(ActionThreadInfo ati, int arg1, object arg2)
		{
			object o = ati.Pop().Instance;
			
			if (o is long)
			{
				ati.Push(~(long)o);
			}
			else if (o is int)
			{
				ati.Push(~(int)o);
			}
			else if (o is short)
			{
				ati.Push(~(short)o);
			}
			else if (o is byte)
			{
				ati.Push(~(byte)o);
			}
			else if (o is bool)
			{
				ati.Push(!(bool)o);
			}
			else
			{
				throw new Exception("補数を計算できません。");
			}
		}

		/// <summary>
		/// Two integers are combined bitwise in the wider type, so 12 &amp; 10 gives 8. Two bools
		/// are combined logically, with both sides already evaluated. An integer mixed with a bool
		/// throws.
		/// </summary>
		private static void ANDImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;

			if (IsInteger(twoside) && IsInteger(oneside))
			{
				if (twoside is long || oneside is long)
				{
					ati.Push(Convert.ToInt64(twoside) & Convert.ToInt64(oneside));
				}
				else if (twoside is int || oneside is int)
				{
					ati.Push(Convert.ToInt32(twoside) & Convert.ToInt32(oneside));
				}
				else if (twoside is short || oneside is short)
				{
					ati.Push(Convert.ToInt16(twoside) & Convert.ToInt16(oneside));
				}
				else if (twoside is byte || oneside is byte)
				{
					ati.Push(Convert.ToByte(twoside) & Convert.ToByte(oneside));
				}
			}
			else if (twoside is bool && oneside is bool)
			{
				ati.Push((bool)twoside && (bool)oneside);
			}
			else
			{
				throw new Exception("論理積を計算できません。");
			}
		}
		
		private static void ncAND(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			ANDImpl(ati, twoside, oneside);
		}
		
		private static void ncANDL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ANDImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}
		
		private static void ncANDG(ActionThreadInfo ati, int arg1, object arg2)
		{
			ANDImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncANDI(ActionThreadInfo ati, int arg1, object arg2)
		{
			ANDImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Same rules as ANDImpl: 12 | 10 gives 14.
		/// </summary>
		private static void ORImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;

			if (IsInteger(twoside) && IsInteger(oneside))
			{
				if (twoside is long || oneside is long)
				{
					ati.Push(Convert.ToInt64(twoside) | Convert.ToInt64(oneside));
				}
				else if (twoside is int || oneside is int)
				{
					ati.Push(Convert.ToInt32(twoside) | Convert.ToInt32(oneside));
				}
				else if (twoside is short || oneside is short)
				{
					ati.Push(Convert.ToInt16(twoside) | Convert.ToInt16(oneside));
				}
				else if (twoside is byte || oneside is byte)
				{
					ati.Push(Convert.ToByte(twoside) | Convert.ToByte(oneside));
				}
			}
			else if (twoside is bool && oneside is bool)
			{
				ati.Push((bool)twoside || (bool)oneside);
			}
			else
			{
				throw new Exception("論理和を計算できません。");
			}
		}
		
		private static void ncOR(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			ORImpl(ati, twoside, oneside);
		}
		
		private static void ncORL(ActionThreadInfo ati, int arg1, object arg2)
		{
			ORImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncORG(ActionThreadInfo ati, int arg1, object arg2)
		{
			ORImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncORI(ActionThreadInfo ati, int arg1, object arg2)
		{
			ORImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Same rules as ANDImpl: 12 ^ 10 gives 6, and true ^ true gives false.
		/// </summary>
		private static void XORImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;

			if (IsInteger(twoside) && IsInteger(oneside))
			{
				if (twoside is long || oneside is long)
				{
					ati.Push(Convert.ToInt64(twoside) ^ Convert.ToInt64(oneside));
				}
				else if (twoside is int || oneside is int)
				{
					ati.Push(Convert.ToInt32(twoside) ^ Convert.ToInt32(oneside));
				}
				else if (twoside is short || oneside is short)
				{
					ati.Push(Convert.ToInt16(twoside) ^ Convert.ToInt16(oneside));
				}
				else if (twoside is byte || oneside is byte)
				{
					ati.Push(Convert.ToByte(twoside) ^ Convert.ToByte(oneside));
				}
			}
			else if (twoside is bool && oneside is bool)
			{
				ati.Push((bool)twoside ^ (bool)oneside);
			}
			else
			{
				throw new Exception("排他的論理和を計算できません。");
			}
		}
		
		private static void ncXOR(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			XORImpl(ati, twoside, oneside);
		}
		
		private static void ncXORL(ActionThreadInfo ati, int arg1, object arg2)
		{
			XORImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}
		
		private static void ncXORG(ActionThreadInfo ati, int arg1, object arg2)
		{
			XORImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}
		
		private static void ncXORI(ActionThreadInfo ati, int arg1, object arg2)
		{
			XORImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		/// <summary>
		/// Returns a negative, zero or positive number for v1 against v2, and null sorts below any
		/// value. Numbers compare in the first type of the double-to-byte order found on either
		/// side, so the string '1' against the int 1 takes the int path and is equal. Other objects
		/// use IComparable from either side, negated when only the right one has it; failing that,
		/// Equals gives 0 or -1.
		/// </summary>
		private static int CompareScriptValue(ScriptValue v1, ScriptValue v2)
		{
			object twoside = v1.Instance;
			object oneside = v2.Instance;

			if (twoside == null)
			{
				return (oneside == null) ? 0 : -1;
			}
			else if (oneside == null)
			{
				return 1;
			}

			if (twoside is double || oneside is double)
			{
				return Convert.ToDouble(twoside).CompareTo(Convert.ToDouble(oneside));
			}
			else if (twoside is float || oneside is float)
			{
				return Convert.ToSingle(twoside).CompareTo(Convert.ToSingle(oneside));
			}
			else if (twoside is decimal || oneside is decimal)
			{
				return Convert.ToDecimal(twoside).CompareTo(Convert.ToDecimal(oneside));
			}
			else if (twoside is long || oneside is long)
			{
				return Convert.ToInt64(twoside).CompareTo(Convert.ToInt64(oneside));
			}
			else if (twoside is int || oneside is int)
			{
				return Convert.ToInt32(twoside).CompareTo(Convert.ToInt32(oneside));
			}
			else if (twoside is short || oneside is short)
			{
				return Convert.ToInt16(twoside).CompareTo(Convert.ToInt16(oneside));
			}
			else if (twoside is byte || oneside is byte)
			{
				return Convert.ToByte(twoside).CompareTo(Convert.ToByte(oneside));
			}
			else
			{
				if (twoside is IComparable)
				{
					return ((IComparable)twoside).CompareTo(oneside);
				}
				else if (oneside is IComparable)
				{
					return -((IComparable)oneside).CompareTo(twoside);
				}
				else
				{
					return (twoside.Equals(oneside) ? 0 : -1);
				}
			}
		}

		/// <summary>
		/// The comparison handlers below each map the CompareScriptValue result to a bool, with the
		/// same operand order as the arithmetic handlers.
		/// </summary>
		private static void EQImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			ati.Push(CompareScriptValue(v1, v2) == 0);
		}
		
		private static void ncEQ(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			EQImpl(ati, twoside, oneside);
		}

		private static void ncEQL(ActionThreadInfo ati, int arg1, object arg2)
		{
			EQImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncEQG(ActionThreadInfo ati, int arg1, object arg2)
		{
			EQImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncEQI(ActionThreadInfo ati, int arg1, object arg2)
		{
			EQImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static void NEImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			ati.Push(CompareScriptValue(v1, v2) != 0);
		}
		
		private static void ncNE(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			NEImpl(ati, twoside, oneside);
		}

		private static void ncNEL(ActionThreadInfo ati, int arg1, object arg2)
		{
			NEImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncNEGC(ActionThreadInfo ati, int arg1, object arg2)
		{
			NEImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncNEI(ActionThreadInfo ati, int arg1, object arg2)
		{
			NEImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static void LTImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			ati.Push(CompareScriptValue(v1, v2) < 0);
		}

		private static void ncLT(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			LTImpl(ati, twoside, oneside);
		}

		private static void ncLTL(ActionThreadInfo ati, int arg1, object arg2)
		{
			LTImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncLTG(ActionThreadInfo ati, int arg1, object arg2)
		{
			LTImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncLTI(ActionThreadInfo ati, int arg1, object arg2)
		{
			LTImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static void GTImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			ati.Push(CompareScriptValue(v1, v2) > 0);
		}
		
		private static void ncGT(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			GTImpl(ati, twoside, oneside);
		}

		private static void ncGTL(ActionThreadInfo ati, int arg1, object arg2)
		{
			GTImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncGTG(ActionThreadInfo ati, int arg1, object arg2)
		{
			GTImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncGTI(ActionThreadInfo ati, int arg1, object arg2)
		{
			GTImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static void LEImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			ati.Push(CompareScriptValue(v1, v2) <= 0);
		}

		private static void ncLE(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();
			
			LEImpl(ati, twoside, oneside);
		}

		private static void ncLEL(ActionThreadInfo ati, int arg1, object arg2)
		{
			LEImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncLEG(ActionThreadInfo ati, int arg1, object arg2)
		{
			LEImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncLEI(ActionThreadInfo ati, int arg1, object arg2)
		{
			LEImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static void GEImpl(ActionThreadInfo ati, ScriptValue v1, ScriptValue v2)
		{
			ati.Push(CompareScriptValue(v1, v2) >= 0);
		}
		
		private static void ncGE(ActionThreadInfo ati, int arg1, object arg2)
		{
			ScriptValue oneside = ati.Pop();
			ScriptValue twoside = ati.Pop();

			GEImpl(ati, twoside, oneside);
		}

		private static void ncGEL(ActionThreadInfo ati, int arg1, object arg2)
		{
			GEImpl(ati, ati.Pop(), ati.FastGetLocalValue(arg1));
		}

		private static void ncGEG(ActionThreadInfo ati, int arg1, object arg2)
		{
			GEImpl(ati, ati.Pop(), ati.Process.FastGetValue(arg1));
		}

		private static void ncGEI(ActionThreadInfo ati, int arg1, object arg2)
		{
			GEImpl(ati, ati.Pop(), (ScriptValue)arg2);
		}

		private static void ncNOP(ActionThreadInfo ati, int arg1, object arg2)
		{
		}

		/// <summary>
		/// Runs the thread's current procedure batch by batch until GetNextCommand finds no
		/// procedure on top, that is until the script waits on an action, idles with nothing to do,
		/// or finishes. Once more than 1048576 instructions have run in one call, it throws as an
		/// endless loop. That ends the thread or hands it to its exception handler.
		/// </summary>
		private void ProcessScript(ActionThreadInfo ati)
		{
			int executed = 0;
			while (true)
			{
				NativeCommandInfo[] commands = ati.GetNextCommand();
				if (commands == null)
				{
					break;
				}
				
				foreach (NativeCommandInfo nci in commands)
				{
					nci.IMPL(ati, nci.ARG1, nci.ARG2);
					
					if (executed++ >= 1048576)
					{
						throw new Exception("スクリプトが無限ループしているようです。");
					}
				}
			}
		}

		/// <summary>
		/// Compiled form of a procedure for one process. code is the source, local the number of
		/// local slots EnterProcedure reserves, and info the instructions CompileProcedure appends
		/// in line order.
		/// </summary>
		internal class RuntimeProcedureInfo
		{
			public ProcedureInfo code;
			public int local;
			public List<NativeCommandInfo> info;

			public RuntimeProcedureInfo(ProcedureInfo proc)
			{
				this.code = proc;
				this.local = proc.GetLocalDataNames().Length;
				this.info = new List<NativeCommandInfo>(proc.Lines.Count);
			}
			
			public override string ToString()
			{
				return this.code.Name;
			}
		}

		public bool IsValidProcedure(ScriptValue value)
		{
			return value.Instance as RuntimeProcedureInfo != null;
		}
			
		/// <summary>
		/// Works only while TickAllProcess is ticking a thread, that is from commands and actions
		/// running on it. The procedure is entered on that thread and runs when control returns to
		/// the interpreter.
		/// </summary>
		public void CallScript(ScriptValue theProcedure, params ScriptValue[] args)
		{
			if (this.myTargetThread != null)
			{
				this.myTargetThread.EnterProcedure((RuntimeProcedureInfo)theProcedure.Instance, args);
			}
			else
			{
				throw new InvalidOperationException("Must call ScriptEngine.CallScript on a thread.");
			}
		}

		/// <summary>
		/// Stacks obj on the ticking thread. The procedure below resumes when obj ends through
		/// UnregisterAction.
		/// </summary>
		public void RegisterThreadAction(Action obj)
		{
			if (this.myTargetThread != null)
			{
				this.myTargetThread.RegisterAction(obj);
			}
			else
			{
				throw new InvalidOperationException("Must call ScriptEngine.RegisterThreadAction on a thread.");
			}
		}

		public void UnregisterThreadAction(Action obj)
		{
			if (this.myTargetThread != null)
			{
				this.myTargetThread.UnregisterAction(obj);
			}
			else
			{
				throw new InvalidOperationException("Must call ScriptEngine.UnregisterThreadAction on a thread.");
			}
		}

		/// <summary>
		/// Starts obj as a separate thread in the current thread's process instead of stacking it
		/// on the current thread.
		/// </summary>
		public void RunProcessAction(Action obj)
		{
			if (this.myTargetThread != null)
			{
				this.myTargetThread.Process.RegisterAction(obj);
			}
			else
			{
				throw new InvalidOperationException("Must call ScriptEngine.RunProcessAction on a thread.");
			}
		}

		protected ActionThreadInfo CurrentThread
		{
			get { return this.myTargetThread; }
		}
		
		#region Gamer

		/// <summary>
		/// A snapshot of the threads of all processes.
		/// </summary>
		private ActionThreadInfo[] GetAllThreads()
		{
			List<ActionThreadInfo> list = new List<ActionThreadInfo>();
			
			foreach (ActionProcessInfo proc in this.myProcesses)
			{
				list.AddRange(proc.GetThreads());
			}
			
			return list.ToArray();
		}

		/// <summary>
		/// Ticks each running thread once with delta, with myTargetThread set to it for the
		/// commands it calls. Threads started during the loop wait for the next call. Threads that
		/// an earlier thread's exit already terminated are skipped, because Terminate cleared
		/// Running.
		/// </summary>
		protected void TickAllProcess(TimeSpan delta)
		{
			foreach (ActionThreadInfo thread in this.GetAllThreads())
			{
				if (thread.Running)
				{
					this.myTargetThread = thread;
					try
					{
						thread.Tick(delta);
					}
					catch (Exception ex)
					{
						Util.AppendToLog("エラーが発生しました。");
						thread.Terminate(ex);
						if (!thread.Running)
						{
							thread.Process.RemoveThread(thread);
						}
					}
					finally
					{
						this.myTargetThread = null;
					}
				}
			}
		}

		/// <summary>
		/// Draws the action stacks of all threads, suspended ones included.
		/// </summary>
		protected void RenderAllProcess(IGraphicsDevice r)
		{
			foreach (ActionThreadInfo thread in this.GetAllThreads())
			{
				thread.Render(r);
			}
		}
		
		#endregion
	}
