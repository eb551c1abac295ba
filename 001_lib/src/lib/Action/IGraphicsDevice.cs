/// <summary>
/// Action.Render に渡される描画先を表します。実装はホストが提供します。
/// </summary>
public interface IGraphicsDevice {
}
