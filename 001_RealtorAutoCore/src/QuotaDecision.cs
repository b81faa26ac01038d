/*
 * Holds the result records for quota checks and dashboard counts, a helper that maps an instant to
 * the UTC bounds of its Taipei calendar day, and a stateless function that turns a state name,
 * elapsed seconds, colour and sequence number into one mascot pose, so callers pass the full
 * elapsed time on each frame.
 */
using System;
namespace RealtorAuto.Core;
public sealed record QuotaDecision(bool Allowed, string Reason, DateTimeOffset EarliestAt);
public sealed record DashboardSummary(int Completed,int Pending,int Unknown,int Failed,int UsedActions,int Queued);
/// <summary>
/// The day starts at local midnight at the instant's Taipei offset and ends one day later; for
/// example, 20:00 UTC is 04:00 the next day in Taipei (UTC+8), so that range begins at 16:00 UTC.
/// </summary>
public static class TaiwanClock{public static readonly TimeZoneInfo Zone=TimeZoneInfo.FindSystemTimeZoneById("Asia/Taipei");public static (DateTimeOffset Start,DateTimeOffset End)DayRange(DateTimeOffset at){var local=TimeZoneInfo.ConvertTime(at,Zone);var start=new DateTimeOffset(local.Year,local.Month,local.Day,0,0,0,local.Offset);return(start.ToUniversalTime(),start.AddDays(1).ToUniversalTime());}}
/// <summary>
/// BodyScale defaults to 1.0, and Sample sets it to 1.5 for Working, Completed and Evolving.
/// </summary>
public readonly record struct MonsterPose(string Color,int Frame,double X,double Y,double Angle,double ScaleX,double ScaleY,bool Flip,int Skill,double SkillProgress,string Action,bool Bubbles,double BodyScale=1.0);
/// <summary>
/// Working changes skill every 5.4 s as 1 + ((cycle mod 12)*7 + sequence mod 12) mod 12, with
/// negative sequences wrapped first, so sequence 0 gives skill 1 and then 8; the default walk moves
/// X from -12 to 12 over 8 s and then back, flipped.
/// </summary>
public static class MonsterMotion{public static readonly string[]Colors={"green","blue","orange"};public static string NormalizeColor(string color)=>color is "green"or"blue"or"orange"?color:"green";public static MonsterPose Sample(string state,double seconds,string color="green",bool reduced=false,int sequence=0){var t=double.IsFinite(seconds)?Math.Max(0,seconds):0;var normalizedColor=NormalizeColor(color);var large=state is "Working"or"Completed"or"Evolving";var result=new MonsterPose(normalizedColor,0,0,0,0,1,1,false,0,0,"",false,large?1.5:1.0);if(reduced||state=="Offline")return result with{Frame=state=="Working"?12:0};if(state=="Evolving"){if(t<7)return result with{Frame=12,Skill=13,SkillProgress=t/7,Action="正在進化",Bubbles=true};return result with{Frame=12,Action="進化完成"};}if(state=="Completed"){var p=t%1.5/1.5;return result with{Frame=p<.14?8:p<.8?9:12,Y=-24*Math.Sin(Math.PI*p),Angle=-5*Math.Sin(Math.PI*p),Skill=3,SkillProgress=p,Action="開心跳躍",Bubbles=true};}if(state!="Working"){var p=t%16/16;bool toRight=p<.5;return result with{Frame=(int)(t*5)%8,X=toRight?-12+p*48:36-p*48,Y=-1.6*Math.Abs(Math.Sin(t*Math.PI*2.5)),Flip=!toRight,Action="慢慢走路"};}const double cycle=5.4;var p2=t%cycle;var skill=1+(int)((((Math.Floor(t/cycle)%12)*7)+((sequence%12+12)%12))%12);result=result with{Skill=skill,SkillProgress=p2/cycle,Bubbles=true};if(skill is 6 or 12)return result with{Frame=(int)(t*24)%8,X=22*Math.Sin(p2*8),Y=-3*Math.Abs(Math.Sin(t*24)),Angle=9,Flip=p2>=2.7,Action=skill==6?"光速奔跑":"雷光衝刺"};if(skill==5)return result with{Frame=10+(int)(t*12)%2,X=22*Math.Sin(p2*5),Y=-21-5*Math.Sin(t*8),Angle=-14,Action="疾速飛翔"};var action=skill switch{1=>"召喚閃電",2=>"召喚火球",3=>"召喚光圈",4=>"金色爆氣",7=>"火焰吐息",8=>"流星雨",9=>"冰晶旋風",10=>"房屋泡泡風暴",11=>"星光護盾",_=>"房屋泡泡"};if(p2<.35)return result with{Frame=8,Y=3,ScaleX=1.03,ScaleY=.96,Action=action};if(p2<.85)return result with{Frame=9,Y=-24*Math.Sin((p2-.35)/.5*Math.PI),Angle=-5,Action=action};return result with{Frame=skill is 7 or 9?15:skill==10?14+(int)(t*7)%2:p2<1.25?12:13,Y=-2*Math.Sin(t*7),Angle=skill==7?-4:0,Action=action};}}
