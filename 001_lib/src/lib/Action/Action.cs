using System;
using System.Collections.Generic;

/// <summary>
/// Action クラスは、ゲーム内の事象を処理するための抽象クラスです。
/// </summary>
[System.Diagnostics.DebuggerStepThrough]
public abstract class Action { //[編集禁止]
    /// <summary>
    /// Action オブジェクトの登録を解除する時に呼び出されます。
    /// </summary>
    /// <param name="obj"></param>
    public delegate void UnregisterActionCallback(Action obj);
    
    // Action class に積まれているオブジェクト(舞台装置みたいなもん)
    private UnregisterActionCallback unreg;
    /// <summary>
    /// Child actions in registration order. The same action may be registered twice and is then
    /// rendered and ticked twice.
    /// </summary>
    private List<Action> registeredAction = new List<Action>(2);

    /// <summary>
    /// Action の新しいインスタンスを初期化します。
    /// </summary>
    protected Action(UnregisterActionCallback unreg) { //[編集禁止]
        // May be null; EndOfAction then notifies no one.
        this.unreg = unreg;
    }
    
    /// <summary>
    /// 登録済みの Action が存在する場合は true を返します。
    /// </summary>
    protected bool HasRegisteredAction { //[編集禁止]
        get { return registeredAction.Count > 0; }
    }
    
    /// <summary>
    /// 登録済みの Action を取得します。
    /// </summary>
    /// <returns></returns>
    protected Action[] GetRegisteredActions() { //[編集禁止]
        // Returns a new array, so callers can iterate it while this list changes.
        return registeredAction.ToArray();
    }

    /// <summary>
    /// この Action で使用する他の Action クラスを登録します。
    /// </summary>
    /// <param name="obj"></param>
    protected void RegisterAction(Action obj) { //[編集禁止]
        if (obj != null) {
            registeredAction.Add(obj);
        } else {
            throw new ArgumentNullException("obj");
        }
    }

    /// <summary>
    /// この Action が使用している Action クラスを解除します。
    /// </summary>
    /// <param name="obj"></param>
    protected void UnregisterAction(Action obj) { //[編集禁止]
        if (obj != null) {
            // Removes only the first occurrence of an action that was registered twice.
            registeredAction.Remove(obj);
        } else {
            throw new ArgumentNullException("obj");
        }
    }

    /// <summary>
    /// Action の処理が終わった時に呼ばれます。
    /// </summary>
    public virtual void EndOfAction() { //[編集禁止]
        // Overrides must call the base so the unregister callback still receives this action.
        if (unreg != null) {
            unreg(this);
        }
    }

    /// <summary>
    /// 処理フレームごとに呼ばれます。
    /// </summary>
    /// <param name="r"></param>
    public virtual void Render(IGraphicsDevice r) {
        // Count is re-read on each pass, so actions added during Render are rendered in the same
        // frame.
        for (int i = 0; i < registeredAction.Count; i++) {
            registeredAction[i].Render(r);
        }
    }

    /// <summary>
    /// 内部処理が呼ばれた時に呼ばれます。
    /// </summary>
    /// <param name="delta"></param>
    public virtual void Tick(TimeSpan delta) {
        if (HasRegisteredAction) {
            // Iterates a copy so the list may change while children tick, for example through an
            // unregister callback.
            foreach (Action act in GetRegisteredActions()) {
                act.Tick(delta);
            }
        }
    }
}
