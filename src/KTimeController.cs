using UnityEngine;
using System.Security.Cryptography;

public class KTimeController : MonoBehaviour
{
    // play timer / clock
    // Use this script on the game object that is the clock

    //format as
    //MM: SS
    //the time
	public float startTime;//seconds
	public float timeRemaining;//seconds
    private float lastInterval;
    public bool isPaused = true;
    //the timer UI
    public UILabel label;

    public bool timeIsUp;

    public KBattleController bc;

    //make a public instance
    public static KTimeController Instance = null;

    void Start()
    {
        isPaused = true;
        bc = KBattleController.getInstance();
    }

    //start the clock
    void InitStartTime()
    {
        lastInterval = Time.time;
    }

    void OnEnable()
    {
        Instance = this;
        InitStartTime();
    }

    void OnDisable()
    {
        if (Instance == this)
            Instance = null;
    }

    void Update()
    {
        if (!isPaused)
        {
            DoCountdown();
        }
    }

    void DoCountdown()
    {
        //turn the clock into a countdown rather than countup
        if (KBattleController.isPvpReplay())
        {
			if(bc.gameSpeed == 2f)
			{
            	// When isMore is true the countdown runs at 1/1.1 real speed at double battle
            	// speed, and at 1/battleSpeed otherwise.
            	timeRemaining = startTime - ((Time.time - lastInterval) / 1.1f);
            	// Elapsed time is folded into startTime every frame, so a speed change applies
            	// only from that frame on.
            	startTime = timeRemaining;
				lastInterval = Time.time;
			}else{
				timeRemaining = startTime - ((Time.time - lastInterval) / bc.gameSpeed);
            	startTime = timeRemaining;
				lastInterval = Time.time;
			}
        }else{
			if(bc.gameSpeed == 2f)
			{
				// Outside isMore, double speed counts in real time; other speeds are divided by
				// battleSpeed, so 1 is real time.
				timeRemaining = startTime - (Time.time - lastInterval);
				startTime = timeRemaining;
				lastInterval = Time.time;
			}else{
				timeRemaining = startTime - ((Time.time - lastInterval) / bc.gameSpeed);
				startTime = timeRemaining;
				lastInterval = Time.time;
			}
		}

        //check to see if we have hit 00:00
        if (timeRemaining < 0f)
        {
            //don't go negative
            timeRemaining = 0f;
            // The clock stops at zero so TimeIsUp runs once.
            isPaused = true;
            //we're out of time
            TimeIsUp();
        }
        ShowTime();
    }

    //pause and play the clock
    public void PauseClock()
    {
        isPaused = true;
    }

    public void UnpauseClock()
    {
        //show it!
        isPaused = false;
    }

    void ShowTime()
    {
        //passed in seconds, do some math

        //there are 60 seconds in a minute
        int mins = (int)(timeRemaining / 60.0f);
        //get extra remainder
        int seconds = (int)(timeRemaining % 60.0f);

        //make this easy to read when displayed in non-digital format
        string timeString = mins.ToString("D2") + ":";
        timeString = timeString + seconds.ToString("D2");
        //update the display
        if (label != null)
        {
            label.text = timeString;
        }
    }

    void TimeIsUp()
    {
        Debug.Log("Time is up!");
        PauseClock();
        KBattleController bc = KBattleController.getInstance();
        // When isMore is true, time running out does not fail the battle; only timeIsUp is set.
        if (!KBattleController.isPvpReplay())
        {
            bc.battleResult = 2;
            bc.battleFailed();
        }
        else
        {

        }
        timeIsUp = true;
    }

    public void StartCount()
    {
        // Every battle runs from 90 seconds, shown as 01:30.
        startTime = 90f;
        timeRemaining = 90f;
        InitStartTime();
        UnpauseClock();
    }

}
