/*
 * Holds the logged-in character's state as static properties for the rest of the client. Network
 * handlers call the Set and Update methods, which store values and raise change events such as
 * ItemsChanged and CombatStatsChanged so views can refresh. The equipment lists feed several
 * lookups. Worn and Fashion together with the arm-set flag drive slot resolution, the visible look
 * and the set-bonus stat preview in ReqStatsFor. SetCharacter starts a character and resets its
 * combat figures, SetVitals clears per-session world client state, and Clear wipes the character,
 * skills and items.
 */
using System;
using System.Collections.Generic;

namespace RanUnityClient.Network;

public static class GameSession
{
	/// <summary>
	/// Skill entry as main id, sub id and level; the same shape serves the learned list and the
	/// skill bar.
	/// </summary>
	public readonly struct KnownSkill
	{
		public readonly int MainId;

		public readonly int SubId;

		public readonly int Level;

		/// <summary>
		/// A slot counts as empty when either id is negative or equals 65535. For example (65535,
		/// 3) is empty, while default(KnownSkill) with ids (0, 0) is not.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				if (MainId >= 0 && SubId >= 0 && MainId != 65535)
				{
					return SubId != 65535;
				}
				return true;
			}
		}

		public KnownSkill(int mainId, int subId, int level)
		{
			MainId = mainId;
			SubId = subId;
			Level = level;
		}
	}

	public readonly struct ItemOption
	{
		public readonly byte Type;

		public readonly short Value;

		public ItemOption(byte type, short value)
		{
			Type = type;
			Value = value;
		}
	}

	/// <summary>
	/// Immutable snapshot of one worn or bag item. default(OwnedItem) has Count 0 and is what the
	/// lookups return for "nothing here", so callers test Count &lt;= 0 rather than comparing to
	/// null.
	/// </summary>
	public readonly struct OwnedItem
	{
		/// <summary>
		/// Shared fallbacks so Resist and Options are never null on constructed values. A default
		/// struct still holds nulls, which ResistOf guards against.
		/// </summary>
		private static readonly byte[] Empty5 = new byte[5];

		private static readonly ItemOption[] NoOptions = new ItemOption[0];

		public readonly int Slot;

		public readonly int MainId;

		public readonly int SubId;

		public readonly int Count;

		public readonly long Guid;

		public readonly byte GenType;

		public readonly byte GradeDamage;

		public readonly byte GradeDefense;

		public readonly byte[] Resist;

		public readonly long BornTime;

		public readonly ItemOption[] Options;

		/// <summary>
		/// Bag position; the short constructors pass -1 when no cell is given.
		/// </summary>
		public readonly int Cell;

		public readonly bool Locked;

		public readonly bool Wrapped;

		public readonly int WrappedMid;

		public readonly int WrappedSid;

		public readonly long PeriodEx;

		public readonly int DisguiseMid;

		public readonly int DisguiseSid;

		public bool IsWrapped => Wrapped;

		/// <summary>
		/// True for GenType 6, 8, 13 or 18 and false for every other value.
		/// </summary>
		public bool IsBound
		{
			get
			{
				byte genType = GenType;
				if (genType != 6 && genType != 8 && genType != 13)
				{
					return GenType == 18;
				}
				return true;
			}
		}

		/// <summary>
		/// The disguise ids replace the real ids only when DisguiseMid is positive. With
		/// DisguiseMid 0 the item's own MainId and SubId are returned, even if DisguiseSid is set.
		/// </summary>
		public (int Mid, int Sid) AppearanceId
		{
			get
			{
				if (DisguiseMid <= 0)
				{
					return (Mid: MainId, Sid: SubId);
				}
				return (Mid: DisguiseMid, Sid: DisguiseSid);
			}
		}

		/// <summary>
		/// The constructors chain down to the full one, filling zero guid, no options, cell -1, and
		/// not locked or wrapped.
		/// </summary>
		public OwnedItem(int slot, int mainId, int subId, int count)
			: this(slot, mainId, subId, count, 0L, 0, 0, 0, null, 0L, null)
		{
		}

		public OwnedItem(int slot, int mainId, int subId, int count, long guid, byte genType, byte gradeDamage, byte gradeDefense, byte[] resist, long bornTime, ItemOption[] options)
			: this(slot, mainId, subId, count, guid, genType, gradeDamage, gradeDefense, resist, bornTime, options, -1)
		{
		}

		public OwnedItem(int slot, int mainId, int subId, int count, long guid, byte genType, byte gradeDamage, byte gradeDefense, byte[] resist, long bornTime, ItemOption[] options, int cell)
			: this(slot, mainId, subId, count, guid, genType, gradeDamage, gradeDefense, resist, bornTime, options, cell, locked: false, wrapped: false, 0, 0)
		{
		}

		public OwnedItem(int slot, int mainId, int subId, int count, long guid, byte genType, byte gradeDamage, byte gradeDefense, byte[] resist, long bornTime, ItemOption[] options, int cell, bool locked, bool wrapped, int wrappedMid, int wrappedSid, long periodEx = 0L, int disguiseMid = 0, int disguiseSid = 0)
		{
			PeriodEx = periodEx;
			DisguiseMid = disguiseMid;
			DisguiseSid = disguiseSid;
			Slot = slot;
			MainId = mainId;
			SubId = subId;
			Count = count;
			Guid = guid;
			GenType = genType;
			GradeDamage = gradeDamage;
			GradeDefense = gradeDefense;
			Resist = resist ?? Empty5;
			BornTime = bornTime;
			Options = options ?? NoOptions;
			Cell = cell;
			Locked = locked;
			Wrapped = wrapped;
			WrappedMid = wrappedMid;
			WrappedSid = wrappedSid;
		}

		public OwnedItem WithCell(int cell)
		{
			return new OwnedItem(Slot, MainId, SubId, Count, Guid, GenType, GradeDamage, GradeDefense, Resist, BornTime, Options, cell, Locked, Wrapped, WrappedMid, WrappedSid, PeriodEx);
		}

		/// <summary>
		/// Keeps the base fields and Cell and replaces the lock, wrap, period and disguise data;
		/// omitted optional arguments reset those to 0.
		/// </summary>
		public OwnedItem WithExt(bool locked, bool wrapped, int wrappedMid, int wrappedSid, long periodEx = 0L, int disguiseMid = 0, int disguiseSid = 0)
		{
			return new OwnedItem(Slot, MainId, SubId, Count, Guid, GenType, GradeDamage, GradeDefense, Resist, BornTime, Options, Cell, locked, wrapped, wrappedMid, wrappedSid, periodEx, disguiseMid, disguiseSid);
		}

		public bool HasGuid => Guid != 0;

		/// <summary>
		/// Grind types 3 to 7 map onto the five resist bytes. Type 5 reads Resist[2], and anything
		/// outside 3 to 7, or a short or null array, yields 0.
		/// </summary>
		public byte ResistOf(int grindType)
		{
			if (grindType < 3 || grindType > 7 || Resist == null || Resist.Length < 5)
			{
				return 0;
			}
			return Resist[grindType - 3];
		}
	}

	/// <summary>
	/// Mutable target for a pending channel move, parked in PendingTransfer. WorldGroup starts at 1
	/// when nothing assigns it.
	/// </summary>
	public sealed class ChannelTransfer
	{
		public string Host;

		public int Port;

		public int ChannelNo;

		public bool Pk;

		public string Name;

		public int ChaNum;

		public string EventId;

		public int WorldGroup = 1;
	}

	/// <summary>
	/// Bag geometry: 6 cells by 10 lines gives 60 cells per page, and 5 pages give 300 cells in
	/// all.
	/// </summary>
	public const int BagCellsX = 6;

	public const int BagLinesPerPage = 10;

	public const int BagPages = 5;

	public const int BagPageCells = 60;

	public const int BagTotalCells = 300;

	public static bool HasCharacter { get; private set; }

	public static int ChaNum { get; private set; }

	public static string Name { get; private set; } = string.Empty;

	public static int ClassIndex { get; private set; }

	/// <summary>
	/// One bit per class index in 0 to 19, for example ClassIndex 3 gives 8. Indexes out of range
	/// give 0, so any mask test against them fails.
	/// </summary>
	public static int CharClassBit
	{
		get
		{
			if (ClassIndex < 0 || ClassIndex >= 20)
			{
				return 0;
			}
			return 1 << ClassIndex;
		}
	}

	public static int Sex { get; private set; }

	public static int Face { get; private set; }

	public static int Hair { get; private set; }

	public static int HairColor { get; private set; }

	public static int Level { get; private set; }

	public static int Hp { get; private set; }

	public static int MaxHp { get; private set; }

	public static int Mp { get; private set; }

	public static int MaxMp { get; private set; }

	public static int Sp { get; private set; }

	public static int MaxSp { get; private set; }

	public static int Cp { get; private set; }

	public static int MaxCp { get; private set; }

	public static bool HasCp { get; private set; }

	public static bool IsDown { get; private set; }

	/// <summary>
	/// Fixed 16-row buffer; SetOptionStats overwrites it in place and the array reference never
	/// changes.
	/// </summary>
	public static float[] OptionStats { get; } = new float[16];

	public static event System.Action<bool> DownStateChanged;

	public static event System.Action ProgressChanged;

	/// <summary>
	/// A non-positive max falls back to 8000, and HasCp turns on until SetVitals or Clear turns it
	/// off.
	/// </summary>
	public static void SetCp(int cp, int maxCp)
	{
		Cp = cp;
		MaxCp = ((maxCp > 0) ? maxCp : 8000);
		HasCp = true;
	}

	public static int Str { get; private set; }

	public static int Sta { get; private set; }

	public static int Dex { get; private set; }

	public static int Intel { get; private set; }

	public static int Spirit { get; private set; }

	public static int Power { get; private set; }

	public static int StatPoint { get; private set; }

	public static int SkillPoint { get; private set; }

	public static long Exp { get; private set; }

	public static long ExpToNext { get; private set; }

	public static long Money { get; private set; }

	public static int Bright { get; private set; }

	public static bool HasCombatStats { get; private set; }

	public static int DamageLow { get; private set; }

	public static int DamageHigh { get; private set; }

	public static int Defense { get; private set; }

	public static int BodyDefense { get; private set; }

	public static int ItemDefense { get; private set; }

	public static int HitRate { get; private set; }

	public static int AvoidRate { get; private set; }

	public static int PowerMelee { get; private set; }

	public static int PowerRange { get; private set; }

	public static int PowerMagic { get; private set; }

	public static int ResistFire { get; private set; }

	public static int ResistIce { get; private set; }

	public static int ResistElectric { get; private set; }

	public static int ResistPoison { get; private set; }

	public static int ResistSpirit { get; private set; }

	public static float[] OptionFromItems { get; } = new float[16];

	public static bool HasOptionStats { get; private set; }

	public static event System.Action CombatStatsChanged;

	public static bool HasAttackSpeed { get; private set; }

	public static float AttackSpeed { get; private set; } = 1f;

	/// <summary>
	/// The rate is floored at 0.01, so a zero or negative value from the server still yields a
	/// positive speed.
	/// </summary>
	public static void SetAttackSpeed(float rate)
	{
		AttackSpeed = ((rate > 0.01f) ? rate : 0.01f);
		HasAttackSpeed = true;
	}

	public static float SkillGlobalDelay { get; private set; }

	/// <summary>
	/// Clamped to 0 to 5 seconds, so 7 becomes 5 and -1 becomes 0.
	/// </summary>
	public static void SetSkillGlobalDelay(float seconds)
	{
		SkillGlobalDelay = ((seconds > 0f) ? ((seconds < 5f) ? seconds : 5f) : 0f);
	}

	/// <summary>
	/// Starts far in the past so no delay remains before the first cast is noted; the delay never
	/// exceeds 5 seconds.
	/// </summary>
	private static float lastSkillCastSentAt = -100f;

	public static void NoteSkillCastSent()
	{
		lastSkillCastSentAt = UnityEngine.Time.unscaledTime;
	}

	/// <summary>
	/// Remaining time measured on unscaled time, so pause or time-scale changes don't stretch it.
	/// Example: delay 1.5 with a cast noted at 10.0 and now 10.4 leaves 1.1. The !(left &gt; 0)
	/// test also returns 0 for NaN.
	/// </summary>
	public static float SkillGlobalDelayLeft
	{
		get
		{
			if (SkillGlobalDelay <= 0f)
			{
				return 0f;
			}
			float left = SkillGlobalDelay - (UnityEngine.Time.unscaledTime - lastSkillCastSentAt);
			if (!(left > 0f))
			{
				return 0f;
			}
			return left;
		}
	}

	public static float RangePsyLong { get; private set; }

	public static void SetRangePsyLong(float range)
	{
		RangePsyLong = range;
	}

	public static float SkillTarRangeAll { get; private set; }

	public static float SkillApplyRangeAll { get; private set; }

	public static void SetSkillRangeSums(float tarRange, float applyRange)
	{
		SkillTarRangeAll = tarRange;
		SkillApplyRangeAll = applyRange;
	}

	/// <summary>
	/// Copies at most 16 rows; rows beyond the buffer are ignored, and buffer rows beyond
	/// rows.Length keep their old values. A null array throws on rows.Length.
	/// </summary>
	public static void SetOptionStats(float[] rows)
	{
		int count = Math.Min(rows.Length, OptionStats.Length);
		for (int i = 0; i < count; i++)
		{
			OptionStats[i] = rows[i];
		}
		HasOptionStats = true;
		GameSession.CombatStatsChanged?.Invoke();
	}

	public static int SumPow { get; private set; }

	public static int SumStr { get; private set; }

	public static int SumSpi { get; private set; }

	public static int SumDex { get; private set; }

	public static int SumInt { get; private set; }

	public static int SumSta { get; private set; }

	public static int ItemPow { get; private set; }

	public static int ItemStr { get; private set; }

	public static int ItemSpi { get; private set; }

	public static int ItemDex { get; private set; }

	public static int ItemInt { get; private set; }

	public static int ItemSta { get; private set; }

	public static bool ItemSetEnabled { get; private set; }

	public static int ItemSetTier { get; private set; }

	public static int ItemSetPieces { get; private set; }

	public static int SetPow { get; private set; }

	public static int SetStr { get; private set; }

	public static int SetSpi { get; private set; }

	public static int SetDex { get; private set; }

	/// <summary>
	/// Parallel arrays of up to four (tier, worn count) pairs, filled by SetItemSet and searched by
	/// ItemSetCountFor.
	/// </summary>
	private static readonly int[] setCountTier = new int[4];

	private static readonly int[] setCount = new int[4];

	/// <summary>
	/// Linear search over the pairs; a tier not listed returns 0.
	/// </summary>
	public static int ItemSetCountFor(int tier)
	{
		for (int i = 0; i < setCountTier.Length; i++)
		{
			if (setCountTier[i] == tier)
			{
				return setCount[i];
			}
		}
		return 0;
	}

	public static int ReqPow => SumPow;

	public static int ReqStr => SumStr;

	public static int ReqSpi => SumSpi;

	public static int ReqDex => SumDex;

	/// <summary>
	/// Predicts the Pow, Str, Spi and Dex totals if candidate were worn in slot, by swapping the
	/// set bonus the server applied for the one the new piece count would reach. With sets off, no
	/// candidate or no config, the server sums are returned unchanged. A negative slot is resolved
	/// through EquipSlotFor.
	/// </summary>
	public static (int Pow, int Str, int Spi, int Dex) ReqStatsFor(RanUnityClient.World.RanItemTable.Item candidate, int slot = -1)
	{
		(int, int, int, int) result = (Pow: SumPow, Str: SumStr, Spi: SumSpi, Dex: SumDex);
		if (!ItemSetEnabled || candidate == null)
		{
			return result;
		}
		RanUnityClient.World.RanItemSet.Config current = RanUnityClient.World.RanItemSet.Current;
		if (current == null || current.tiers == null || current.tiers.Length == 0 || current.steps == null)
		{
			return result;
		}
		if (slot < 0)
		{
			slot = EquipSlotFor(candidate);
		}
		int candidateTier = RanUnityClient.World.RanItemSet.TierOf(candidate);
		int replacedTier = 0;
		// candidateTier ends as 0 when the piece would not count toward a set in that slot.
		// replacedTier is the tier of the piece it would push out. Kind 1 needs its own SuitSlot,
		// kind 3 needs slot 17 or 18, and kind 2 takes the hand logic below.
		switch (RanUnityClient.World.RanItemSet.KindOf(candidate))
		{
		case 1:
			if (slot != candidate.SuitSlot)
			{
				candidateTier = 0;
			}
			else
			{
				replacedTier = WornSetTierAt(slot);
			}
			break;
		// For the active right hand the replaced piece is that hand's item, or the left-hand item
		// when the right is empty. For the left hand the candidate counts only when the right hand
		// is empty.
		case 2:
		{
			int curRHand = CurRHand;
			int otherHand = curRHand + 1;
			if (slot == curRHand)
			{
				replacedTier = ((WornAt(curRHand).Count > 0) ? WornSetTierAt(curRHand) : WornSetTierAt(otherHand));
			}
			else if (slot == otherHand)
			{
				if (WornAt(curRHand).Count > 0)
				{
					candidateTier = 0;
				}
				else
				{
					replacedTier = WornSetTierAt(otherHand);
				}
			}
			else
			{
				candidateTier = 0;
			}
			break;
		}
		case 3:
			if (slot == 17 || slot == 18)
			{
				replacedTier = WornSetTierAt(slot);
			}
			else
			{
				candidateTier = 0;
			}
			break;
		default:
			candidateTier = 0;
			break;
		}
		if (candidateTier == 0 && replacedTier == 0)
		{
			return result;
		}
		// Strips the bonus the server already added, so the new step is applied to base stats.
		int basePow = SumPow - SetPow;
		int baseStr = SumStr - SetStr;
		int baseSpi = SumSpi - SetSpi;
		int baseDex = SumDex - SetDex;
		int pieces = -1;
		RanUnityClient.World.RanItemSet.Tier[] tiers = current.tiers;
		// The count per tier adds 1 when the candidate's tier reaches it and removes 1 when the
		// replaced tier reaches it, clamped to 0..maxPieces. Example: 3 worn at tier 2, candidate
		// tier 3 and nothing replaced gives 4. Only the first tier listed in the config sets
		// pieces.
		foreach (RanUnityClient.World.RanItemSet.Tier tier in tiers)
		{
			int tierCount = ItemSetCountFor(tier.tier) + ((candidateTier >= tier.tier) ? 1 : 0) - ((replacedTier >= tier.tier) ? 1 : 0);
			tierCount = UnityEngine.Mathf.Clamp(tierCount, 0, current.maxPieces);
			if (pieces < 0)
			{
				pieces = tierCount;
			}
		}
		RanUnityClient.World.RanItemSet.Step step = null;
		RanUnityClient.World.RanItemSet.Step[] steps = current.steps;
		// Walks steps in array order and keeps the last one whose piece requirement is met. With
		// steps ordered by rising pieces that is the highest reachable step.
		foreach (RanUnityClient.World.RanItemSet.Step candidateStep in steps)
		{
			if (candidateStep != null && pieces >= candidateStep.pieces)
			{
				step = candidateStep;
			}
		}
		if (step == null)
		{
			return (Pow: basePow, Str: baseStr, Spi: baseSpi, Dex: baseDex);
		}
		int pow = basePow + step.pow;
		int str = baseStr + step.str;
		int spi = baseSpi + step.spi;
		int dex = baseDex + step.dex;
		// The percent applies after the flat bonus and truncates. Example: base Pow 100 plus
		// step.pow 20 is 120, and 10 percent adds 12 for 132.
		if (step.percent > 0f)
		{
			pow += (int)(pow * step.percent / 100f);
			str += (int)(str * step.percent / 100f);
			spi += (int)(spi * step.percent / 100f);
			dex += (int)(dex * step.percent / 100f);
		}
		return (Pow: pow, Str: str, Spi: spi, Dex: dex);
	}

	/// <summary>
	/// Returns 5 only for TypeId 0 items whose SuitSlot is 5, and 0 for everything else including
	/// null.
	/// </summary>
	public static int ReqStatSlack(RanUnityClient.World.RanItemTable.Item item)
	{
		if (item == null || item.TypeId != 0 || item.SuitSlot != 5)
		{
			return 0;
		}
		return 5;
	}

	/// <summary>
	/// Slots 0 to 5 map to themselves. SuitSlot 21 goes to slot 17 unless 17 is filled and 18 is
	/// empty, in which case it goes to 18. Any other SuitSlot gives -1.
	/// </summary>
	private static int EquipSlotFor(RanUnityClient.World.RanItemTable.Item item)
	{
		if (item == null)
		{
			return -1;
		}
		if (item.SuitSlot >= 0 && item.SuitSlot <= 4)
		{
			return item.SuitSlot;
		}
		if (item.SuitSlot == 5)
		{
			return 5;
		}
		if (item.SuitSlot == 21)
		{
			if (WornAt(17).Count <= 0 || WornAt(18).Count > 0)
			{
				return 17;
			}
			return 18;
		}
		return -1;
	}

	/// <summary>
	/// Returns 0 for an empty slot, an item missing from the table, a non-set item, or a kind 1
	/// piece sitting outside its own SuitSlot. Otherwise it returns the item's tier.
	/// </summary>
	private static int WornSetTierAt(int slot)
	{
		OwnedItem worn = WornAt(slot);
		if (worn.Count <= 0)
		{
			return 0;
		}
		RanUnityClient.World.RanItemTable.Item item = RanUnityClient.World.RanItemTable.Get(worn.MainId, worn.SubId);
		if (item == null)
		{
			return 0;
		}
		int kind = RanUnityClient.World.RanItemSet.KindOf(item);
		if (kind == 0 || (kind == 1 && item.SuitSlot != slot))
		{
			return 0;
		}
		return RanUnityClient.World.RanItemSet.TierOf(item);
	}

	/// <summary>
	/// With enabled false every bonus field and all four pairs are zeroed. Otherwise tiersAndCounts
	/// is read as flat pairs. For example [2,3,4,1] gives tiers {2,4,0,0} and counts {3,1,0,0}, and
	/// a pair is taken only when both of its entries exist.
	/// </summary>
	public static void SetItemSet(bool enabled, int tier, int pieces, int pow, int str, int spi, int dex, int[] tiersAndCounts)
	{
		ItemSetEnabled = enabled;
		ItemSetTier = (enabled ? tier : 0);
		ItemSetPieces = (enabled ? pieces : 0);
		SetPow = (enabled ? pow : 0);
		SetStr = (enabled ? str : 0);
		SetSpi = (enabled ? spi : 0);
		SetDex = (enabled ? dex : 0);
		for (int i = 0; i < setCount.Length; i++)
		{
			bool hasPair = enabled && tiersAndCounts != null && tiersAndCounts.Length >= i * 2 + 2;
			setCountTier[i] = (hasPair ? tiersAndCounts[i * 2] : 0);
			setCount[i] = (hasPair ? tiersAndCounts[i * 2 + 1] : 0);
		}
	}

	/// <summary>
	/// Replaces every combat figure in one call and then raises CombatStatsChanged once. The sum
	/// and item parameters default to 0 when omitted, so a short call zeroes them.
	/// </summary>
	public static void SetCombatStats(int damageLow, int damageHigh, int defense, int hitRate, int avoidRate, int powerMelee, int powerRange, int powerMagic, int resistFire, int resistIce, int resistElectric, int resistPoison, int resistSpirit, int bodyDefense, int itemDefense, int sumPow = 0, int sumStr = 0, int sumSpi = 0, int sumDex = 0, int sumInt = 0, int sumSta = 0, int itemPow = 0, int itemStr = 0, int itemSpi = 0, int itemDex = 0, int itemInt = 0, int itemSta = 0)
	{
		HasCombatStats = true;
		SumPow = sumPow;
		SumStr = sumStr;
		SumSpi = sumSpi;
		SumDex = sumDex;
		SumInt = sumInt;
		SumSta = sumSta;
		ItemPow = itemPow;
		ItemStr = itemStr;
		ItemSpi = itemSpi;
		ItemDex = itemDex;
		ItemInt = itemInt;
		ItemSta = itemSta;
		DamageLow = damageLow;
		DamageHigh = damageHigh;
		Defense = defense;
		BodyDefense = bodyDefense;
		ItemDefense = itemDefense;
		HitRate = hitRate;
		AvoidRate = avoidRate;
		PowerMelee = powerMelee;
		PowerRange = powerRange;
		PowerMagic = powerMagic;
		ResistFire = resistFire;
		ResistIce = resistIce;
		ResistElectric = resistElectric;
		ResistPoison = resistPoison;
		ResistSpirit = resistSpirit;
		GameSession.CombatStatsChanged?.Invoke();
	}

	/// <summary>
	/// Also turns off the item set and the global skill delay, and raises CombatStatsChanged so
	/// views drop stale values.
	/// </summary>
	private static void ResetCombatStats()
	{
		HasCombatStats = false;
		DamageHigh = (DamageLow = (ItemDefense = (BodyDefense = (Defense = (AvoidRate = (HitRate = (PowerMagic = (PowerRange = (PowerMelee = (ResistSpirit = (ResistPoison = (ResistElectric = (ResistIce = (ResistFire = (SumSta = (SumInt = (SumDex = (SumSpi = (SumStr = (SumPow = (ItemSta = (ItemInt = (ItemDex = (ItemSpi = (ItemStr = (ItemPow = 0))))))))))))))))))))))))));
		SetItemSet(enabled: false, 0, 0, 0, 0, 0, 0, null);
		SkillGlobalDelay = 0f;
		GameSession.CombatStatsChanged?.Invoke();
	}

	public static long Point { get; private set; }

	public static event System.Action MoneyChanged;

	public static void SetMoney(long money, long point)
	{
		Money = money;
		Point = point;
		GameSession.MoneyChanged?.Invoke();
	}

	public static int MapId { get; private set; }

	public static int GateId { get; private set; }

	public static UnityEngine.Vector3 SpawnPosition { get; private set; }

	public static bool HasSpawnPosition { get; private set; }

	public static int WeaponMid { get; private set; }

	public static int WeaponSid { get; private set; }

	public static bool ServerAnyTypeFashionWeapon { get; private set; }

	/// <summary>
	/// 65535 means no weapon look; HasWeaponLook tests for it.
	/// </summary>
	public static int WeaponLookMid { get; private set; } = 65535;

	public static int WeaponLookSid { get; private set; } = 65535;

	/// <summary>
	/// Receiving any weapon look turns on ServerAnyTypeFashionWeapon. It stays on because Clear
	/// does not reset it, and LookAt then accepts fashion weapons whose attack type differs.
	/// </summary>
	public static void SetWeaponLook(int mid, int sid)
	{
		ServerAnyTypeFashionWeapon = true;
		WeaponLookMid = mid;
		WeaponLookSid = sid;
	}

	public static bool HasWeaponLook
	{
		get
		{
			if (WeaponLookMid >= 0)
			{
				return WeaponLookMid != 65535;
			}
			return false;
		}
	}

	public static int UpperMid { get; private set; }

	public static int LowerMid { get; private set; }

	public static int FootMid { get; private set; }

	public static int HeadMid { get; private set; }

	public static int HeadSid { get; private set; } = -1;

	public static int UpperSid { get; private set; } = -1;

	public static int LowerSid { get; private set; } = -1;

	public static int FootSid { get; private set; } = -1;

	public static event System.Action AppearanceChanged;

	/// <summary>
	/// Sid values default to -1. A negative weaponSid keeps the current WeaponSid rather than
	/// overwriting it.
	/// </summary>
	public static void SetWornAppearance(int upperMid, int lowerMid, int footMid, int weaponMid, int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1, int headMid = 0, int headSid = -1)
	{
		HeadMid = headMid;
		HeadSid = headSid;
		UpperMid = upperMid;
		LowerMid = lowerMid;
		FootMid = footMid;
		WeaponMid = weaponMid;
		UpperSid = upperSid;
		LowerSid = lowerSid;
		FootSid = footSid;
		if (weaponSid >= 0)
		{
			WeaponSid = weaponSid;
		}
		GameSession.AppearanceChanged?.Invoke();
	}

	/// <summary>
	/// Kinds 0 and 1 both set Hair. Unknown kinds return before the event, so they change nothing
	/// and notify no one.
	/// </summary>
	public static void SetLook(int kind, int value)
	{
		switch (kind)
		{
		case 0:
		case 1:
			Hair = value;
			break;
		case 2:
			HairColor = value;
			break;
		case 3:
			Face = value;
			break;
		default:
			return;
		}
		GameSession.AppearanceChanged?.Invoke();
	}

	public static void SetChaName(string name)
	{
		Name = name ?? string.Empty;
		GameSession.AppearanceChanged?.Invoke();
	}

	public static int School { get; private set; }

	public static int ChannelNo { get; private set; }

	public static bool ChannelPk { get; private set; }

	public static string ServerName { get; private set; } = string.Empty;

	public static int WorldGroup { get; private set; } = 1;

	/// <summary>
	/// A worldGroup of 0 or less keeps the current group, which starts at 1.
	/// </summary>
	public static void SetChannel(int channelNo, bool pk, string serverName, int worldGroup = 0)
	{
		ChannelNo = channelNo;
		ChannelPk = pk;
		ServerName = serverName ?? string.Empty;
		if (worldGroup > 0)
		{
			WorldGroup = worldGroup;
		}
	}

	public static ChannelTransfer PendingTransfer { get; set; }

	public static string PendingEventAction { get; set; }

	public static string Account { get; private set; } = string.Empty;

	public static string Password { get; private set; } = string.Empty;

	public static string LastPin { get; private set; } = string.Empty;

	public static void SetCredentials(string account, string password)
	{
		Account = account ?? string.Empty;
		Password = password ?? string.Empty;
	}

	public static void SetLastPin(string pin)
	{
		LastPin = pin ?? string.Empty;
	}

	/// <summary>
	/// Starts a new character. It writes identity and appearance, drops any stored spawn position,
	/// loads bot settings, and resets combat stats, which raises CombatStatsChanged. Skills and
	/// items are left for their own setters.
	/// </summary>
	public static void SetCharacter(int chaNum, string name, int classIndex, int sex, int face, int hair, int level, int weaponMid = 0, int weaponSid = 0, int upperMid = 0, int lowerMid = 0, int footMid = 0, int school = 0, int hairColor = 0, int upperSid = -1, int lowerSid = -1, int footSid = -1, int headMid = 0, int headSid = -1)
	{
		HeadMid = headMid;
		HeadSid = headSid;
		School = school;
		WeaponMid = weaponMid;
		WeaponSid = weaponSid;
		UpperMid = upperMid;
		LowerMid = lowerMid;
		FootMid = footMid;
		UpperSid = upperSid;
		LowerSid = lowerSid;
		FootSid = footSid;
		ChaNum = chaNum;
		Name = name ?? string.Empty;
		ClassIndex = classIndex;
		Sex = sex;
		Face = face;
		Hair = hair;
		HairColor = hairColor;
		Level = level;
		HasCharacter = true;
		HasSpawnPosition = false;
		SpawnPosition = UnityEngine.Vector3.zero;
		RanUnityClient.World.RanBotSettings.Load();
		ResetCombatStats();
	}

	/// <summary>
	/// A non-positive max falls back to the current value, for example hp 50 with maxHp 0 gives
	/// MaxHp 50. CP and the down state are reset before the world clients are cleared and set
	/// listening for the new session.
	/// </summary>
	public static void SetVitals(int hp, int maxHp, int mp, int maxMp, int sp, int maxSp, int str, int sta, int dex, int intel, int spirit, int power, int statPoint, int skillPoint, long exp, long money, int bright)
	{
		Hp = hp;
		MaxHp = ((maxHp <= 0) ? hp : maxHp);
		Mp = mp;
		MaxMp = ((maxMp <= 0) ? mp : maxMp);
		Sp = sp;
		MaxSp = ((maxSp <= 0) ? sp : maxSp);
		Str = str;
		Sta = sta;
		Dex = dex;
		Intel = intel;
		Spirit = spirit;
		Power = power;
		StatPoint = statPoint;
		SkillPoint = skillPoint;
		Exp = exp;
		Money = money;
		Bright = bright;
		Cp = 0;
		HasCp = false;
		SetDown(down: false);
		RanUnityClient.World.RanBuffClient.Clear();
		RanUnityClient.World.RanSkillCooldowns.Clear();
		RanUnityClient.World.RanDeathClient.ClearPending();
		RanUnityClient.World.RanBuffClient.EnsureListening();
		RanUnityClient.World.RanTitleClient.Clear();
		RanUnityClient.World.RanRankTitleClient.Clear();
		RanUnityClient.World.RanTransformClient.Clear();
		RanUnityClient.World.RanPvpClient.ClearSession();
		RanUnityClient.World.RanTitleClient.EnsureListening();
		RanUnityClient.World.RanRankTitleClient.EnsureListening();
		RanUnityClient.World.RanChannelTransfer.EnsureListening();
		RanUnityClient.World.RanTransformClient.EnsureListening();
	}

	public static IReadOnlyList<KnownSkill> Skills { get; private set; } = new List<KnownSkill>();

	public static IReadOnlyList<KnownSkill> SkillBar { get; private set; } = new List<KnownSkill>();

	public static event System.Action SkillsChanged;

	public static bool SkillsReceived { get; private set; }

	/// <summary>
	/// Settable from outside; only Clear resets it, and SetSkills leaves it alone.
	/// </summary>
	public static bool SkillBarMigrationChecked { get; set; }

	/// <summary>
	/// Null lists become empty ones, so readers can iterate Skills and SkillBar without null
	/// checks.
	/// </summary>
	public static void SetSkills(List<KnownSkill> known, List<KnownSkill> bar)
	{
		Skills = known ?? new List<KnownSkill>();
		SkillBar = bar ?? new List<KnownSkill>();
		SkillsReceived = true;
		GameSession.SkillsChanged?.Invoke();
	}

	public static IReadOnlyList<OwnedItem> Worn { get; private set; } = new List<OwnedItem>();

	public static IReadOnlyList<OwnedItem> Bag { get; private set; } = new List<OwnedItem>();

	/// <summary>
	/// Scans by Cell rather than by list index; an empty cell returns default with Count 0. When
	/// two entries share a cell, the first in list order wins.
	/// </summary>
	public static OwnedItem BagAt(int cell)
	{
		foreach (OwnedItem item in Bag)
		{
			if (item.Cell == cell)
			{
				return item;
			}
		}
		return default(OwnedItem);
	}

	public static int InvenLine { get; private set; }

	public static int InvenDefaultLine { get; private set; } = 10;

	public static int InvenMaxLine { get; private set; } = 40;

	public static int UsableCells { get; private set; } = 60;

	public static event System.Action InvenLineChanged;

	/// <summary>
	/// UsableCells is clamped to 0..300 and the line values are stored as given.
	/// </summary>
	public static void SetInvenLine(int line, int defaultLine, int maxLine, int usableCells)
	{
		InvenLine = line;
		InvenDefaultLine = defaultLine;
		InvenMaxLine = maxLine;
		UsableCells = UnityEngine.Mathf.Clamp(usableCells, 0, BagTotalCells);
		GameSession.InvenLineChanged?.Invoke();
	}

	public static bool ItemsReceived { get; private set; }

	public static event System.Action ItemsChanged;

	public static void SetItems(List<OwnedItem> worn, List<OwnedItem> bag)
	{
		Worn = worn ?? new List<OwnedItem>();
		Bag = bag ?? new List<OwnedItem>();
		ItemsReceived = true;
		GameSession.ItemsChanged?.Invoke();
	}

	public static IReadOnlyList<(int Slot, int Mid, int Sid, int Grade)> Fashion { get; private set; } = new List<(int, int, int, int)>();

	public static event System.Action FashionChanged;

	public static void SetFashion(List<(int Slot, int Mid, int Sid, int Grade)> rows)
	{
		Fashion = rows ?? new List<(int, int, int, int)>();
		GameSession.FashionChanged?.Invoke();
	}

	/// <summary>
	/// First entry for the slot wins; (0, 0) means no fashion is set there.
	/// </summary>
	public static (int Mid, int Sid) FashionAt(int slot)
	{
		foreach (var (fashionSlot, mid, sid, _) in Fashion)
		{
			if (fashionSlot == slot)
			{
				return (Mid: mid, Sid: sid);
			}
		}
		return (Mid: 0, Sid: 0);
	}

	/// <summary>
	/// Weapon slots 5 and 11 both read fashion slot 5, and only while a weapon is worn. The fashion
	/// look applies when its attack type matches the worn weapon and it is fashion or the gear pass
	/// holds. It also applies when it is a fashion weapon and the server allowed any type.
	/// Otherwise the worn item's own or disguised ids are used.
	/// </summary>
	public static (int Mid, int Sid) LookAt(int slot)
	{
		if (slot == 5 || slot == 11)
		{
			OwnedItem worn = WornAt(slot);
			if (HasFashionAt(5) && worn.Count > 0)
			{
				(int Mid, int Sid) fashion = FashionAt(5);
				int fashionMid = fashion.Mid;
				int fashionSid = fashion.Sid;
				RanUnityClient.World.RanItemTable.Item fashionItem = RanUnityClient.World.RanItemTable.Get(fashionMid, fashionSid);
				RanUnityClient.World.RanItemTable.Item wornItem = RanUnityClient.World.RanItemTable.Get(worn.MainId, worn.SubId);
				if (fashionItem != null && wornItem != null && fashionItem.AttackType == wornItem.AttackType && (fashionItem.IsFashion || RanUnityClient.World.RanItemTable.HasFashionGearPass()))
				{
					return (Mid: fashionMid, Sid: fashionSid);
				}
				if (fashionItem != null && wornItem != null && fashionItem.IsFashionWeapon && ServerAnyTypeFashionWeapon)
				{
					return (Mid: fashionMid, Sid: fashionSid);
				}
			}
			return WornAt(slot).AppearanceId;
		}
		// Other slots show fashion whenever it is set and the item is unknown to the table, marked
		// fashion, or covered by the gear pass.
		if (HasFashionAt(slot))
		{
			(int Mid, int Sid) fashion2 = FashionAt(slot);
			int lookMid = fashion2.Mid;
			int lookSid = fashion2.Sid;
			RanUnityClient.World.RanItemTable.Item lookItem = RanUnityClient.World.RanItemTable.Get(lookMid, lookSid);
			if (lookItem == null || lookItem.IsFashion || RanUnityClient.World.RanItemTable.HasFashionGearPass())
			{
				return (Mid: lookMid, Sid: lookSid);
			}
		}
		return WornAt(slot).AppearanceId;
	}

	/// <summary>
	/// Uses the look from LookAt unless its attack type differs from the worn item, in which case
	/// the worn appearance wins.
	/// </summary>
	public static (int Mid, int Sid) StanceAt(int slot)
	{
		var result = LookAt(slot);
		OwnedItem worn = WornAt(slot);
		if (worn.Count <= 0)
		{
			return result;
		}
		RanUnityClient.World.RanItemTable.Item lookItem = RanUnityClient.World.RanItemTable.Get(result.Mid, result.Sid);
		RanUnityClient.World.RanItemTable.Item wornItem = RanUnityClient.World.RanItemTable.Get(worn.MainId, worn.SubId);
		if (lookItem != null && wornItem != null && lookItem.AttackType != wornItem.AttackType)
		{
			return worn.AppearanceId;
		}
		return result;
	}

	public static bool HasFashionAt(int slot)
	{
		foreach (var (fashionSlot, _, _, _) in Fashion)
		{
			if (fashionSlot == slot)
			{
				return true;
			}
		}
		return false;
	}

	public static int FashionGradeAt(int slot)
	{
		foreach (var (fashionSlot, _, _, grade) in Fashion)
		{
			if (fashionSlot == slot)
			{
				return grade;
			}
		}
		return 0;
	}

	/// <summary>
	/// First match by Slot, or default with Count 0 when nothing is worn there.
	/// </summary>
	public static OwnedItem WornAt(int slot)
	{
		foreach (OwnedItem item in Worn)
		{
			if (item.Slot == slot)
			{
				return item;
			}
		}
		return default(OwnedItem);
	}

	public static bool UseArmSub { get; private set; }

	public static bool ReqSwapArms { get; set; }

	public static event System.Action ArmSetChanged;

	public static bool IsExtreme
	{
		get
		{
			if (ClassIndex != 4)
			{
				return ClassIndex == 5;
			}
			return true;
		}
	}

	/// <summary>
	/// Only classes 4 and 5 can use the sub arm set, so the flag is forced false for other classes.
	/// Any pending swap request is dropped.
	/// </summary>
	public static void SetUseArmSub(bool sub)
	{
		UseArmSub = sub && IsExtreme;
		ReqSwapArms = false;
		GameSession.ArmSetChanged?.Invoke();
	}

	public static void NotifyArmSetChanged()
	{
		GameSession.ArmSetChanged?.Invoke();
	}

	/// <summary>
	/// Active hand slots: 5 and 6 normally, 11 and 12 when the sub set is in use on an extreme
	/// class.
	/// </summary>
	public static int CurRHand
	{
		get
		{
			if (!UseArmSub || !IsExtreme)
			{
				return 5;
			}
			return 11;
		}
	}

	public static int CurLHand
	{
		get
		{
			if (!UseArmSub || !IsExtreme)
			{
				return 6;
			}
			return 12;
		}
	}

	/// <summary>
	/// Redirects the main hand slots 5 and 6 to the active set; every other slot, including 11 and
	/// 12, passes through.
	/// </summary>
	public static int HandSlot(int slot)
	{
		return slot switch
		{
			5 => CurRHand, 
			6 => CurLHand, 
			_ => slot, 
		};
	}

	public static OwnedItem HeldAt(int slot)
	{
		return WornAt(HandSlot(slot));
	}

	public static int SkillLevel(int mainId, int subId)
	{
		foreach (KnownSkill skill in Skills)
		{
			if (skill.MainId == mainId && skill.SubId == subId)
			{
				return skill.Level;
			}
		}
		return 0;
	}

	/// <summary>
	/// Max values are set before the clamps so current values fit the new maxima. The down state is
	/// raised only when Hp is 0 and MaxHp is positive.
	/// </summary>
	public static void UpdateProgress(long exp, long expToNext, int level, int statPoint, int skillPoint, int hp, int maxHp, int mp, int maxMp, int sp, int maxSp)
	{
		Exp = exp;
		ExpToNext = expToNext;
		Level = level;
		StatPoint = statPoint;
		SkillPoint = skillPoint;
		MaxHp = ((maxHp <= 0) ? hp : maxHp);
		MaxMp = ((maxMp <= 0) ? mp : maxMp);
		MaxSp = ((maxSp <= 0) ? sp : maxSp);
		Hp = UnityEngine.Mathf.Clamp(hp, 0, MaxHp);
		Mp = UnityEngine.Mathf.Clamp(mp, 0, MaxMp);
		Sp = UnityEngine.Mathf.Clamp(sp, 0, MaxSp);
		SetDown(Hp <= 0 && MaxHp > 0);
		GameSession.ProgressChanged?.Invoke();
	}

	public static void UpdateStats(int str, int sta, int dex, int intel, int spi, int pow, int statPoint)
	{
		Str = str;
		Sta = sta;
		Dex = dex;
		Intel = intel;
		Spirit = spi;
		Power = pow;
		StatPoint = statPoint;
		GameSession.StatsChanged?.Invoke();
	}

	public static event System.Action StatsChanged;

	/// <summary>
	/// A maxHp of 0 keeps the stored max. Mp and Sp clamp against the stored maxima, so a zero
	/// MaxMp forces Mp to 0. The down state is left alone while MaxHp is 0, and no progress event
	/// fires.
	/// </summary>
	public static void UpdateVitals(int hp, int mp, int sp, int maxHp = 0)
	{
		if (maxHp > 0)
		{
			MaxHp = maxHp;
		}
		Hp = UnityEngine.Mathf.Clamp(hp, 0, MaxHp);
		Mp = UnityEngine.Mathf.Clamp(mp, 0, MaxMp);
		Sp = UnityEngine.Mathf.Clamp(sp, 0, MaxSp);
		if (MaxHp > 0)
		{
			SetDown(Hp <= 0);
		}
	}

	/// <summary>
	/// DownStateChanged fires only on a real change, so repeated calls with the same value stay
	/// silent.
	/// </summary>
	public static void SetDown(bool down)
	{
		if (IsDown != down)
		{
			IsDown = down;
			GameSession.DownStateChanged?.Invoke(down);
		}
	}

	public static void SetDestination(int mapId, int gateId)
	{
		MapId = mapId;
		GateId = gateId;
	}

	public static void SetSpawnPosition(UnityEngine.Vector3 position)
	{
		SpawnPosition = position;
		HasSpawnPosition = true;
	}

	/// <summary>
	/// Resets character, vitals, combat stats, skills and items. It leaves credentials, channel
	/// data, fashion, worn appearance ids, weapon look and the inventory line limits as they were.
	/// Only ResetCombatStats raises an event here.
	/// </summary>
	public static void Clear()
	{
		HasCharacter = false;
		HasSpawnPosition = false;
		ChaNum = 0;
		Name = string.Empty;
		Level = (HairColor = (Hair = (Face = (Sex = (ClassIndex = 0)))));
		MaxSp = (Sp = (MaxMp = (Mp = (MaxHp = (Hp = 0)))));
		Power = (Spirit = (Intel = (Dex = (Sta = (Str = 0)))));
		SkillPoint = (StatPoint = 0);
		Money = (Exp = 0L);
		ExpToNext = 0L;
		Bright = 0;
		GateId = (MapId = 0);
		SpawnPosition = UnityEngine.Vector3.zero;
		MaxCp = (Cp = 0);
		HasCp = false;
		ResetCombatStats();
		Skills = new List<KnownSkill>();
		SkillBar = new List<KnownSkill>();
		SkillsReceived = false;
		SkillBarMigrationChecked = false;
		Worn = new List<OwnedItem>();
		Bag = new List<OwnedItem>();
		ItemsReceived = false;
		InvenLine = 0;
		UsableCells = 60;
	}
}
