/*
 * Times one brew animation and matches it against a server confirmation. Start begins an operation
 * and bumps Operation. Advance moves Elapsed forward from a caller-supplied clock. Confirm accepts
 * a result only for the current Operation. The brew completes only when both the full duration has
 * passed and a successful confirmation has arrived, in either order. Revision increments on every
 * visible state change so that observers can detect updates.
 */
namespace Client.UserModels;
public sealed class AlchemyBrewSequence
{
 /// <summary>
 /// The three phases add up to 6.75 seconds in total.
 /// </summary>
 public const double WarmupSeconds=.65,FillSeconds=5.60,SettleSeconds=.50,DurationSeconds=WarmupSeconds+FillSeconds+SettleSeconds;double _started;bool _confirmed,_delivered;
 public AlchemyBrewState State{get;private set;}public long Operation{get;private set;}public long Revision{get;private set;}public double Elapsed{get;private set;}
 public bool IsBusy=>State is AlchemyBrewState.Brewing or AlchemyBrewState.WaitingForResult;
 /// <summary>
 /// For example, with Elapsed at 3.45 the fill is (3.45 − 0.65) / 5.6 = 0.5. It is clamped to 0
 /// during warmup and to 1 during settle.
 /// </summary>
 public double Fill=>State is AlchemyBrewState.Idle or AlchemyBrewState.Failed?0:Math.Clamp((Elapsed-WarmupSeconds)/FillSeconds,0,1);
 public bool DropsActive=>State==AlchemyBrewState.Brewing&&Elapsed>=WarmupSeconds&&Elapsed<WarmupSeconds+FillSeconds;
 /// <summary>
 /// A new brew is refused while one is in progress or when the clock value is NaN or infinite.
 /// </summary>
 public bool Start(double now){if(IsBusy||!double.IsFinite(now))return false;Operation++;_started=now;Elapsed=0;_confirmed=_delivered=false;State=AlchemyBrewState.Brewing;Revision++;return true;}
 /// <summary>
 /// Confirmations carrying an older operation number are ignored. A failure ends the brew
 /// immediately, whatever the elapsed time.
 /// </summary>
 public void Confirm(long operation,bool success){if(!IsBusy||operation!=Operation)return;if(!success){State=AlchemyBrewState.Failed;Revision++;return;}_confirmed=true;UpdateState();}
 /// <summary>
 /// Elapsed never moves backwards, so a clock that jumps back leaves the progress unchanged.
 /// </summary>
 public void Advance(double now){if(!IsBusy||!double.IsFinite(now))return;Elapsed=Math.Max(Elapsed,Math.Max(0,now-_started));UpdateState();}
 /// <summary>
 /// Reaching the end before confirmation waits in WaitingForResult; a later success completes it.
 /// </summary>
 void UpdateState(){if(Elapsed<DurationSeconds)return;var next=_confirmed?AlchemyBrewState.Completed:AlchemyBrewState.WaitingForResult;if(State!=next){State=next;Revision++;}}
 /// <summary>
 /// This returns true only once per completed brew, so the completion is handled a single time.
 /// </summary>
 public bool TakeCompletion(){if(State!=AlchemyBrewState.Completed||_delivered)return false;_delivered=true;return true;}
 /// <summary>
 /// Bumping Operation here makes any confirmation still pending for the cancelled brew stale.
 /// </summary>
 public void Cancel(){Operation++;State=AlchemyBrewState.Idle;Elapsed=0;_confirmed=_delivered=false;Revision++;}
}

public sealed class AlchemyPreviewResultEventArgs:EventArgs
{
 public string RecipeId{get;}public string Name{get;}public int Quantity{get;}
 public AlchemyPreviewResultEventArgs(string recipeId,string name,int quantity){RecipeId=recipeId;Name=name;Quantity=quantity;}
}
