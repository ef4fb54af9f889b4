/*
 * Encodes DualSense adaptive-trigger effects as 11-byte blocks written into a caller's array at
 * destinationIndex. Byte 0 is the effect type, and bytes 1–2 are a 10-bit mask of active trigger
 * zones, where bit i is position i. Bytes 3–6 are a 30-bit field holding a 3-bit strength per zone
 * at bit 3*i, and for vibrations byte 9 carries the frequency. Each method range-checks its
 * arguments first and returns false without touching the array when one is out of range; the
 * profile code then falls back to Off. A zero strength, amplitude or frequency writes the Off
 * block and still returns true.
 */
using System;
using System.Linq;

namespace DualSenseHaptics.Core.ThirdParty;

public static class TriggerEffectGenerator
{
	/// <summary>
	/// Clears all eleven bytes, so a previous effect leaves no stale zone, strength or frequency
	/// bytes behind; the array must hold at least destinationIndex + 11 bytes, or the writes throw
	/// IndexOutOfRangeException.
	/// </summary>
	public static bool Off(byte[] destinationArray, int destinationIndex)
	{
		destinationArray[destinationIndex] = (byte)TriggerEffectType.Off;
		destinationArray[destinationIndex + 1] = 0;
		destinationArray[destinationIndex + 2] = 0;
		destinationArray[destinationIndex + 3] = 0;
		destinationArray[destinationIndex + 4] = 0;
		destinationArray[destinationIndex + 5] = 0;
		destinationArray[destinationIndex + 6] = 0;
		destinationArray[destinationIndex + 7] = 0;
		destinationArray[destinationIndex + 8] = 0;
		destinationArray[destinationIndex + 9] = 0;
		destinationArray[destinationIndex + 10] = 0;
		return true;
	}

	public static bool Feedback(byte[] destinationArray, int destinationIndex, byte position, byte strength)
	{
		if (position >= 10)
		{
			return false;
		}
		if (strength > 8)
		{
			return false;
		}
		if (strength > 0)
		{
			// Strength 1..8 is stored as 0..7 so it fits three bits. Example: position 8 and
			// strength 5 give zone value 4 in zones 8 and 9. The mask is then 0x300 (byte 1 =
			// 0x00, byte 2 = 0x03), and the strengths field is 4<<24 | 4<<27 = 0x24000000, which
			// puts 0x24 in byte 6 and zeros in bytes 3–5.
			byte zoneStrength = (byte)((strength - 1) & 7);
			uint zoneStrengths = 0u;
			ushort activeZones = 0;
			// Every zone from position through zone 9 gets the same strength, so the resistance
			// holds from that point to full pull.
			for (int i = position; i < 10; i++)
			{
				zoneStrengths |= (uint)(zoneStrength << 3 * i);
				activeZones |= (ushort)(1 << i);
			}
			destinationArray[destinationIndex] = (byte)TriggerEffectType.Feedback;
			destinationArray[destinationIndex + 1] = (byte)(activeZones & 0xFF);
			destinationArray[destinationIndex + 2] = (byte)((activeZones >> 8) & 0xFF);
			destinationArray[destinationIndex + 3] = (byte)(zoneStrengths & 0xFF);
			destinationArray[destinationIndex + 4] = (byte)((zoneStrengths >> 8) & 0xFF);
			destinationArray[destinationIndex + 5] = (byte)((zoneStrengths >> 16) & 0xFF);
			destinationArray[destinationIndex + 6] = (byte)((zoneStrengths >> 24) & 0xFF);
			destinationArray[destinationIndex + 7] = 0;
			destinationArray[destinationIndex + 8] = 0;
			destinationArray[destinationIndex + 9] = 0;
			destinationArray[destinationIndex + 10] = 0;
			return true;
		}
		TriggerEffectGenerator.Off(destinationArray, destinationIndex);
		return true;
	}

	public static bool Weapon(byte[] destinationArray, int destinationIndex, byte startPosition, byte endPosition, byte strength)
	{
		// Weapon accepts only a start in 2..7 and an end that lies after it and is at most 8.
		if (startPosition > 7 || startPosition < 2)
		{
			return false;
		}
		if (endPosition > 8)
		{
			return false;
		}
		if (endPosition <= startPosition)
		{
			return false;
		}
		if (strength > 8)
		{
			return false;
		}
		if (strength > 0)
		{
			// Only the start and end bits are set, and the single strength goes unpacked into byte
			// 3. Example: start 2 and end 6 give mask 0x44 and byte 3 = strength − 1.
			ushort activeZones = (ushort)((1 << startPosition) | (1 << endPosition));
			destinationArray[destinationIndex] = (byte)TriggerEffectType.Weapon;
			destinationArray[destinationIndex + 1] = (byte)(activeZones & 0xFF);
			destinationArray[destinationIndex + 2] = (byte)((activeZones >> 8) & 0xFF);
			destinationArray[destinationIndex + 3] = (byte)(strength - 1);
			destinationArray[destinationIndex + 4] = 0;
			destinationArray[destinationIndex + 5] = 0;
			destinationArray[destinationIndex + 6] = 0;
			destinationArray[destinationIndex + 7] = 0;
			destinationArray[destinationIndex + 8] = 0;
			destinationArray[destinationIndex + 9] = 0;
			destinationArray[destinationIndex + 10] = 0;
			return true;
		}
		TriggerEffectGenerator.Off(destinationArray, destinationIndex);
		return true;
	}

	public static bool Vibration(byte[] destinationArray, int destinationIndex, byte position, byte amplitude, byte frequency)
	{
		if (position >= 10)
		{
			return false;
		}
		if (amplitude > 8)
		{
			return false;
		}
		// A zero amplitude or a zero frequency cannot vibrate, so either one falls through to Off.
		if (amplitude > 0 && frequency > 0)
		{
			byte zoneStrength = (byte)((amplitude - 1) & 7);
			uint zoneStrengths = 0u;
			ushort activeZones = 0;
			for (int i = position; i < 10; i++)
			{
				zoneStrengths |= (uint)(zoneStrength << 3 * i);
				activeZones |= (ushort)(1 << i);
			}
			destinationArray[destinationIndex] = (byte)TriggerEffectType.Vibration;
			destinationArray[destinationIndex + 1] = (byte)(activeZones & 0xFF);
			destinationArray[destinationIndex + 2] = (byte)((activeZones >> 8) & 0xFF);
			destinationArray[destinationIndex + 3] = (byte)(zoneStrengths & 0xFF);
			destinationArray[destinationIndex + 4] = (byte)((zoneStrengths >> 8) & 0xFF);
			destinationArray[destinationIndex + 5] = (byte)((zoneStrengths >> 16) & 0xFF);
			destinationArray[destinationIndex + 6] = (byte)((zoneStrengths >> 24) & 0xFF);
			destinationArray[destinationIndex + 7] = 0;
			destinationArray[destinationIndex + 8] = 0;
			// Frequency goes raw into byte 9; the zone and strength layout is the same as in
			// Feedback.
			destinationArray[destinationIndex + 9] = frequency;
			destinationArray[destinationIndex + 10] = 0;
			return true;
		}
		TriggerEffectGenerator.Off(destinationArray, destinationIndex);
		return true;
	}

	public static bool MultiplePositionFeedback(byte[] destinationArray, int destinationIndex, byte[] strength)
	{
		if (strength.Length != 10)
		{
			return false;
		}
		// An all-zero table writes Off. Otherwise a zero entry just leaves that zone out of the
		// mask, so zones can be skipped anywhere along the travel.
		if (strength.Any((byte value) => value > 0))
		{
			uint zoneStrengths = 0u;
			ushort activeZones = 0;
			for (int i = 0; i < 10; i++)
			{
				if (strength[i] > 0)
				{
					byte zoneStrength = (byte)((strength[i] - 1) & 7);
					zoneStrengths |= (uint)(zoneStrength << 3 * i);
					activeZones |= (ushort)(1 << i);
				}
			}
			destinationArray[destinationIndex] = (byte)TriggerEffectType.Feedback;
			destinationArray[destinationIndex + 1] = (byte)(activeZones & 0xFF);
			destinationArray[destinationIndex + 2] = (byte)((activeZones >> 8) & 0xFF);
			destinationArray[destinationIndex + 3] = (byte)(zoneStrengths & 0xFF);
			destinationArray[destinationIndex + 4] = (byte)((zoneStrengths >> 8) & 0xFF);
			destinationArray[destinationIndex + 5] = (byte)((zoneStrengths >> 16) & 0xFF);
			destinationArray[destinationIndex + 6] = (byte)((zoneStrengths >> 24) & 0xFF);
			destinationArray[destinationIndex + 7] = 0;
			destinationArray[destinationIndex + 8] = 0;
			destinationArray[destinationIndex + 9] = 0;
			destinationArray[destinationIndex + 10] = 0;
			return true;
		}
		TriggerEffectGenerator.Off(destinationArray, destinationIndex);
		return true;
	}

	public static bool SlopeFeedback(byte[] destinationArray, int destinationIndex, byte startPosition, byte endPosition, byte startStrength, byte endStrength)
	{
		if (startPosition > 8)
		{
			return false;
		}
		if (endPosition > 9)
		{
			return false;
		}
		if (endPosition <= startPosition)
		{
			return false;
		}
		if (startStrength > 8)
		{
			return false;
		}
		if (startStrength < 1)
		{
			return false;
		}
		if (endStrength > 8)
		{
			return false;
		}
		if (endStrength < 1)
		{
			return false;
		}
		byte[] strengths = new byte[10];
		// Linear interpolation between the two strengths over zones start..end. Zones past the end
		// hold endStrength, and zones before start stay 0 and inactive. Example: start 2, end 6
		// and strengths 1 and 5 give slope 1, so zones 2..9 become 1,2,3,4,5,5,5,5. Math.Round
		// uses its default to-even rounding here, so a 2.5 becomes 2.
		float slope = (float)(endStrength - startStrength) / (endPosition - startPosition);
		for (int i = startPosition; i < 10; i++)
		{
			if (i <= endPosition)
			{
				strengths[i] = (byte)Math.Round(startStrength + slope * (i - startPosition));
			}
			else
			{
				strengths[i] = endStrength;
			}
		}
		return TriggerEffectGenerator.MultiplePositionFeedback(destinationArray, destinationIndex, strengths);
	}

	public static bool MultiplePositionVibration(byte[] destinationArray, int destinationIndex, byte frequency, byte[] amplitude)
	{
		if (amplitude.Length != 10)
		{
			return false;
		}
		// Works like MultiplePositionFeedback but also needs a nonzero frequency; that one
		// frequency applies to every listed zone.
		if (frequency > 0 && amplitude.Any((byte value) => value > 0))
		{
			uint zoneStrengths = 0u;
			ushort activeZones = 0;
			for (int i = 0; i < 10; i++)
			{
				if (amplitude[i] > 0)
				{
					byte zoneStrength = (byte)((amplitude[i] - 1) & 7);
					zoneStrengths |= (uint)(zoneStrength << 3 * i);
					activeZones |= (ushort)(1 << i);
				}
			}
			destinationArray[destinationIndex] = (byte)TriggerEffectType.Vibration;
			destinationArray[destinationIndex + 1] = (byte)(activeZones & 0xFF);
			destinationArray[destinationIndex + 2] = (byte)((activeZones >> 8) & 0xFF);
			destinationArray[destinationIndex + 3] = (byte)(zoneStrengths & 0xFF);
			destinationArray[destinationIndex + 4] = (byte)((zoneStrengths >> 8) & 0xFF);
			destinationArray[destinationIndex + 5] = (byte)((zoneStrengths >> 16) & 0xFF);
			destinationArray[destinationIndex + 6] = (byte)((zoneStrengths >> 24) & 0xFF);
			destinationArray[destinationIndex + 7] = 0;
			destinationArray[destinationIndex + 8] = 0;
			destinationArray[destinationIndex + 9] = frequency;
			destinationArray[destinationIndex + 10] = 0;
			return true;
		}
		TriggerEffectGenerator.Off(destinationArray, destinationIndex);
		return true;
	}
}
