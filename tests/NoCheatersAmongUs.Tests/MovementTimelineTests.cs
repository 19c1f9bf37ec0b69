/*
 * Unit tests for MovementTimeline on its own: wraparound sequence comparison, which controls and
 * samples it accepts, interpolation and clock realignment in TrySample, and the bounds of its
 * adaptive buffer.
 */
using AmongUsVerified.Movement;
using Xunit;

namespace NoCheatersAmongUs.Tests;

public sealed class MovementTimelineTests
{
	/// <summary>
	/// A sample at the given time with y fixed at 0.
	/// </summary>
	private static MovementTimeline.Sample At(double time, float x) => new(time, x, 0);

	[Fact]
	public void NewerWrapsAround()
	{
		// 1 is newer than 65535 because the forward distance of 2 is under half the range;
		// 0x80000000 against 0 is exactly half and counts as not newer.
		Assert.True(MovementTimeline.Newer((ushort)1, ushort.MaxValue));
		Assert.False(MovementTimeline.Newer(ushort.MaxValue, (ushort)1));
		Assert.False(MovementTimeline.Newer((ushort)7, (ushort)7));
		Assert.True(MovementTimeline.Newer(1u, uint.MaxValue));
		Assert.False(MovementTimeline.Newer(0x80000000u, 0u));
	}

	[Fact]
	public void ControlIgnoresStaleEpochsAndNonFiniteSamples()
	{
		var timeline = new MovementTimeline();
		// A NaN time is refused; the first finite control is taken.
		Assert.False(timeline.Control(5, 1, true, At(double.NaN, 0), 0));
		Assert.True(timeline.Control(5, 1, true, At(0, 0), 0));
		// A second control in epoch 5 and one from the older epoch 4 are refused, and so is a
		// newer epoch whose x is infinite, so the state stays at epoch 5, visible, with one
		// sample.
		Assert.False(timeline.Control(5, 2, true, At(1, 0), 1));
		Assert.False(timeline.Control(4, 2, true, At(1, 0), 1));
		Assert.False(timeline.Control(6, 2, false, new MovementTimeline.Sample(1, float.PositiveInfinity, 0), 1));
		Assert.Equal((5u, true, 1), (timeline.Epoch, timeline.Visible, timeline.Count));
	}

	[Fact]
	public void PushRefusesOldSamplesAndRebuildsAfterAGap()
	{
		var timeline = new MovementTimeline();
		// Refused: before any control, a repeated sequence, a time not after the control's, and a
		// different epoch.
		Assert.False(timeline.Push(1, 2, At(0.1, 1), 0.1));
		timeline.Control(1, 10, true, At(0, 0), 100);
		Assert.False(timeline.Push(1, 10, At(0.1, 1), 100.1));
		Assert.False(timeline.Push(1, 11, At(0, 1), 100.1));
		Assert.False(timeline.Push(2, 11, At(0.1, 1), 100.1));
		Assert.True(timeline.Push(1, 11, At(0.1, 1), 100.1));
		Assert.Equal((2, 0), (timeline.Count, timeline.Resets));
		// A sample arriving 0.9 seconds after the last counts as a gap, so the buffer restarts
		// from it alone and Resets rises to 1.
		Assert.True(timeline.Push(1, 12, At(1, 2), 101));
		Assert.Equal((1, 1), (timeline.Count, timeline.Resets));
	}

	[Fact]
	public void TrySampleInterpolatesForwardAndRealignsAClockRunningAhead()
	{
		var timeline = new MovementTimeline();
		timeline.Control(1, 1, true, At(0, 0), 0);
		timeline.Push(1, 2, At(0.1, 1), 0.1);
		timeline.Push(1, 3, At(0.2, 2), 0.2);
		// With samples at x 0, 1 and 2 every 0.1 s, sampling at 0.2 lands near 1.5, and the
		// velocity is (2 - 1) / 0.1 = 10.
		Assert.True(timeline.TrySample(0.2, out var sample, out var velocityX, out _));
		Assert.InRange(sample.X, 1.4f, 1.6f);
		Assert.Equal(10, velocityX, 2);
		// An earlier clock never moves playback backwards.
		Assert.True(timeline.TrySample(0.1, out var later, out _, out _));
		Assert.Equal(sample.X, later.X);

		var ahead = new MovementTimeline();
		ahead.Control(1, 1, true, At(0, 0), 0);
		ahead.Push(1, 2, At(0.5, 5), 0.5);
		// A clock far behind the only sample is realigned, which counts as a reset, and playback
		// lands between 4 and 5.
		Assert.True(ahead.TrySample(0.1, out var realigned, out _, out _));
		Assert.Equal(1, ahead.Resets);
		Assert.InRange(realigned.X, 4, 5);
	}

	[Fact]
	public void BufferStaysWithinItsBounds()
	{
		var (steady, jittery) = (new MovementTimeline(), new MovementTimeline());
		steady.Control(1, 0, true, At(0, 0), 0);
		jittery.Control(1, 0, true, At(0, 0), 0);
		for (ushort sequence = 1; sequence < 100; sequence++) {
			steady.Push(1, sequence, At(sequence * 0.001, sequence), sequence * 0.001);
			jittery.Push(1, sequence, At(sequence * 0.2, sequence), sequence * 0.2 + sequence % 2 * 0.15);
		}
		// Steady arrivals every millisecond hold the buffer at 0.025 s, and arrivals alternately
		// 0.15 s late stop it at 0.12 s.
		Assert.Equal(0.025, steady.BufferSeconds, 6);
		Assert.Equal(0.12, jittery.BufferSeconds, 6);
	}
}
