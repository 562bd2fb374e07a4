namespace MELDENEX
{
	/// <summary>Per-body animation state packed into a single byte.</summary>
	public static class PlayerAnim
	{
		// bit0 — crouch
		// bit1 — sprint
		// bit2 — dead
		// bit3 — armed (right hand holds a weapon/tool)
		// 4-7  — action count: bumps each time the player swings/shoots, so a remote
		//        body can replay the action on its own (purely visual).
		public const byte CrouchBit = 1;
		public const byte SprintBit = 2;
		public const byte DeadBit = 4;
		public const byte ArmedBit = 8;
		/// <summary>
		/// Bits 4 to 7 hold the action count, with the flags in bits 0 to 3.
		/// </summary>
		const int ActionShift = 4;

		public static byte Pack(bool crouch, bool sprint, bool dead, int actionCount, bool armed = false)
		{
			byte b = 0;
			if (crouch) b |= CrouchBit;
			if (sprint) b |= SprintBit;
			if (dead) b |= DeadBit;
			if (armed) b |= ArmedBit;
			// Only the low 4 bits are kept, so the count wraps at 16. Example: 17 is stored as 1.
			// Remotes must look for a change in the value, not its size.
			b |= (byte)((actionCount & 0xF) << ActionShift);
			return b;
		}

		public static bool IsCrouch(byte b) => (b & CrouchBit) != 0;
		public static bool IsSprint(byte b) => (b & SprintBit) != 0;
		public static bool IsDead(byte b) => (b & DeadBit) != 0;
		public static bool IsArmed(byte b) => (b & ArmedBit) != 0;
		public static int Action(byte b) => (b >> ActionShift) & 0xF;
	}
}
