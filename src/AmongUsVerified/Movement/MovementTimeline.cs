/*
 * Buffers timestamped positions for one remote entity and replays them slightly behind real time,
 * so rendering can interpolate between received samples. Control starts a session for a newer
 * epoch and anchors the offset between arrival time and sample time. Push appends samples that are
 * in order for that epoch and tracks the average packet interval and arrival jitter. TrySample
 * maps the current time through that offset and BufferSeconds, then interpolates. Control must
 * succeed before Push or TrySample produce anything.
 */
using System;
using System.Collections.Generic;

namespace AmongUsVerified.Movement;

public sealed class MovementTimeline{readonly List<Sample> samples=new(32);double offset,lastArrival,interval=.033,jitter;double renderTime; ushort sequence;bool initialized;
 public uint Epoch{get;private set;} public bool Visible{get;private set;} public int Count=>samples.Count;
 /// <summary>
 /// Delay is 1.1 packet intervals plus twice the jitter, held between 25 and 120 ms. With the
 /// starting interval of .033 and no jitter it is .0363 s.
 /// </summary>
 public double BufferSeconds=>Math.Clamp(interval*1.1+jitter*2,.025,.12); public int Resets{get;private set;}
 public readonly struct Sample{public readonly double Time;public readonly float X,Y;public Sample(double time,float x,float y){Time=time;X=x;Y=y;}}
 /// <summary>
 /// This comparison survives wraparound: the unsigned difference must be nonzero and under half the
 /// range. So 1 counts as newer than 0xFFFFFFFF, and equal values never count as newer.
 /// </summary>
 public static bool Newer(uint value,uint previous){var d=unchecked(value-previous);return d>0&&d<0x80000000U;}
 public static bool Newer(ushort value,ushort previous){var d=unchecked((ushort)(value-previous));return d>0&&d<0x8000;}
 public bool Control(uint epoch,ushort sid,bool visible,Sample sample,double arrival){if(initialized&&!Newer(epoch,Epoch))return false;
  if(!double.IsFinite(sample.Time)||!float.IsFinite(sample.X)||!float.IsFinite(sample.Y))return false;initialized=true;Epoch=epoch;sequence=sid;Visible=visible;samples.Clear();interval=.033;jitter=0;lastArrival=arrival;
  offset=arrival-sample.Time;renderTime=sample.Time;if(visible)samples.Add(sample);return true;}
 public bool Push(uint epoch,ushort sid,Sample sample,double arrival){if(!initialized||!Visible||epoch!=Epoch||!Newer(sid,sequence)||samples.Count==0)return false;
  if(!double.IsFinite(sample.Time)||!float.IsFinite(sample.X)||!float.IsFinite(sample.Y))return false;
  var latest=samples[^1];if(sample.Time<=latest.Time)return false;sequence=sid;var packetDelta=sample.Time-latest.Time;var arrivalDelta=Math.Max(0,arrival-lastArrival);
  // A gap over .75 s in either sample time or arrival time discards the history. The offset is
  // then re-anchored on this sample and a reset is counted.
  if(packetDelta>.75||arrivalDelta>.75){samples.Clear();offset=arrival-sample.Time;renderTime=sample.Time;interval=.033;jitter=0;Resets++;}
  else{if(sample.X!=latest.X||sample.Y!=latest.Y)interval+=(Math.Clamp(packetDelta,.015,.20)-interval)*.10;jitter+=(Math.Min(.15,Math.Abs(arrivalDelta-packetDelta))-jitter)*.10;
   // The offset creeps up by 0.1% of each arrival gap but never past this packet's own offset, so
   // it follows the earliest-arriving packets.
   offset=Math.Min(offset+arrivalDelta*.001,arrival-sample.Time);}
  lastArrival=arrival;samples.Add(sample);if(samples.Count>64)samples.RemoveRange(0,samples.Count-64);return true;}
 public bool TrySample(double now,out Sample value,out float velocityX,out float velocityY){value=default;velocityX=velocityY=0;if(!Visible||samples.Count==0)return false;
  // renderWall is the current time mapped into sample time, minus the buffer. For example, offset
  // 5.0, now 10.1 and buffer .0363 give 5.0637. If the newest sample is more than .25 s ahead of
  // that, the offset is re-anchored.
  var latest=samples[^1];var renderWall=now-offset-BufferSeconds; if(latest.Time-renderWall>.25){offset=now-latest.Time;renderWall=latest.Time-BufferSeconds;Resets++;}
  // renderTime never moves backwards and never passes the newest sample.
  renderTime=Math.Max(renderTime,Math.Min(latest.Time,renderWall));
  while(samples.Count>2&&samples[1].Time<=renderTime)samples.RemoveAt(0);
  var from=samples[0];if(samples.Count==1||renderTime>=latest.Time){value=latest;return true;}var to=samples[1];var span=to.Time-from.Time;
  var t=(float)Math.Clamp((renderTime-from.Time)/span,0,1);value=new Sample(renderTime,from.X+(to.X-from.X)*t,from.Y+(to.Y-from.Y)*t);
  // Velocity is the slope of the current segment. It stays zero while renderTime is still before
  // the first sample.
  if(renderTime>=from.Time){velocityX=(to.X-from.X)/(float)span;velocityY=(to.Y-from.Y)/(float)span;}return true;}
}
