namespace Pelreto.Shared
{
	/// <summary>
	/// <para>インスタンスのないクラスです。</para>
	/// <para>RoArr{T} 用です。</para>
	/// </summary>
	/// <typeparam name="T">型。の部分。</typeparam>
	internal static class RoArrs<T>
	{
		/// <summary>
		/// 空のオブジェクト。
		/// </summary>
		internal static readonly RoArr<T> Empty = new RoArr<T>(0);

		/// <summary>
		/// ダミー要素。
		/// </summary>
		internal static readonly object Dummy = default(T);
	}
}
