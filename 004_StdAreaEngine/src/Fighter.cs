/// <summary>
/// Hero と Enemy が共有する、戦闘を行うキャラクターの要素です。
/// </summary>
public abstract class Fighter : Element {
	/// <summary>
	/// Protected, so only subclasses such as Enemy can build one.
	/// </summary>
	protected Fighter(string tagName)
		: base(tagName) {
	}
}

public class Enemy : Fighter {
	public Enemy(string tagName)
		: base(tagName) {

	}

	/// <summary>
	/// Makes a new Enemy under newTag and copies this element's state in via CopyTo.
	/// </summary>
	public override Element Duplicate(string newTag) {
		Enemy clone = new Enemy(newTag);
		CopyTo(clone);
		return clone;
	}
}
