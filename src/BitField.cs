/*
 * Packs up to 32 on/off flags into one int, with bit-level set, clear and test operations and
 * equality based only on the flags value.
 */
using UnityEngine;


[GameDataAttribute]
public struct BitField
{
	/// <summary>
	/// Has bits 0 to 30 set; sign bit 31 is not included.
	/// </summary>
	public const int ALL = 2147483647;
	public int flags;

	public void Set(int bit)
	{
		// Masking the index with 31 wraps it into 0 to 31, so bit 33 sets bit 1.
		this.flags |= (1 << (bit & 31));
	}

	public void EnableBits(int count){
		for(int i = 0; i < count; i++){
			Set(i);
		}
	}

	/// <summary>
	/// Stops early once no set bits remain. A negative value keeps its sign under the shift, so all
	/// 32 positions are then checked.
	/// </summary>
	public static int CountBits(int flags){
		int count = 0;
		for (int i = 0 ; i < 32 ; i++){
			if ((flags & 1) != 0) count++;
			flags >>= 1;
			if (flags == 0) break;
		}
		return count;
	}

	public static bool operator ==(BitField a, BitField b){
		return a.flags == b.flags;
	}

    public static bool operator !=(BitField a, BitField b){
		return a.flags != b.flags;
	}
 
	public void Set(int bit, bool bEnable)
	{
		if (bEnable)
			Set(bit);
		else
			Clear(bit);
	}

	public void SetOverwrite(int bit)
	{
		this.flags = (1 << bit);
	}

	public bool Get(int bit)
	{
		return (this.flags & (1 << bit)) != 0;
	}

	public bool HasAnyBits(int mask)
	{
		return (this.flags & mask) != 0;
	}

	public void Clear(int bit)
	{
		this.flags &= ~(1 << (bit & 31));
	}

	public void Clear()
	{
		this.flags = 0;
	}

	public override int GetHashCode()
	{
		return flags;
	}

	public override bool Equals(object obj)
	{
		return ((BitField)obj).flags == this.flags;
	}
}
