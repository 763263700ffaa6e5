/*
 * Lays out a ranking list in two parts. Ranks 1 to 3 go into three fixed top rows, made once from
 * pfTopRankRect under the scroll view, and every higher rank becomes a new pfRankRect child of the
 * grid. UpdateList hides the top rows, empties the grid and puts it back at y 190. Each top rank
 * found in the data then shows its row and pushes the grid down by 140 plus the gap. isPvp3 must
 * be set before UpdateList, since it picks both the gap and the row style.
 */
using UnityEngine;

using LitJson;

public class KPopupPVPRankList : KUIPopup {

	public KUIPVPRankListRect playerRank1;
	public KUIPVPRankListRect playerRank2;
	public KUIPVPRankListRect playerRank3;
	
	public UIGrid playerRanks;
	public UIScrollView scrollView;

	public UILabel titleLabel;

	public GameObject pfRankRect;
	public GameObject pfTopRankRect;

	bool isPvp3 = false;

	public void ShowWithRankListInfos(JsonData ranklist, bool isPvp3)
	{
		this.isPvp3 = isPvp3;
		UpdateList(ranklist);
		Open();
	}

	public override void Open()
	{
		if(isPvp3)
		{
			titleLabel.text = KConfig.Txt("ui_pvp_44");
		}
		else
		{
			titleLabel.text = KConfig.Txt("ui_pvp_12"); 
		}
		base.Open();
	}

	public void UpdateList(JsonData ranklist) 
	{
		// The gap is 100 in pvp3 mode, so the top rows sit at 190, -50 and -290 there, against
		// 190, 50 and -90 otherwise; positions are set only when a row is first created.
		float gap = (isPvp3 ? 100 : 0);

		if( playerRank1 == null )
		{
			playerRank1 = NGUITools.AddChild(scrollView.gameObject, pfTopRankRect).GetComponent<KUIPVPRankListRect>();
			playerRank1.transform.localPosition = new Vector3(0,190,0);
		}
		playerRank1.transform.gameObject.SetActive(false);
		
		if( playerRank2 == null )
		{
			playerRank2 = NGUITools.AddChild(scrollView.gameObject, pfTopRankRect).GetComponent<KUIPVPRankListRect>();
			playerRank2.transform.localPosition = new Vector3(0,50-gap,0);
		}
		playerRank2.transform.gameObject.SetActive(false);
		
		if( playerRank3 == null )
		{
			playerRank3 = NGUITools.AddChild(scrollView.gameObject, pfTopRankRect).GetComponent<KUIPVPRankListRect>();
			playerRank3.transform.localPosition = new Vector3(0,-90-gap*2,0);
		}
		playerRank3.transform.gameObject.SetActive(false);
	

		EmptyGrid(playerRanks);

	 	Vector3 gridPosition = playerRanks.transform.localPosition;
		playerRanks.transform.localPosition = new Vector3(gridPosition.x, 190, gridPosition.z);
	
		if(ranklist.IsArray)
		{
			for(int i=0; i<ranklist.Count; i++)
			{
				JsonData info = ranklist[i];
				int rank = 0;
				// Entries with no rank, or with a rank of 0 or less, are skipped.
				if(KPersist.ContainsKey(info, "rank"))
					rank = KPersist.AsInt(info["rank"]);

				if(rank > 0)
				{
					SetRectWithIndexAndData(rank, info);
				}
			}
		}

		playerRanks.Reposition();
	}

	public void SetRectWithIndexAndData(int index, JsonData data)
	{
		float gap = (isPvp3 ? 100 : 0);
		if( index == 1)
		{
			playerRank1.UpdateRankInfos(data, isPvp3);
			playerRank1.transform.gameObject.SetActive(true);
			
			Vector3 gridPosition = playerRanks.transform.localPosition;
			// Example without pvp3 and with ranks 1 to 3 present: the grid starts at 190 and ends
			// at 190 - 3 * 140 = -230, just under the third row.
			playerRanks.transform.localPosition = new Vector3(gridPosition.x, gridPosition.y - 140 -gap, gridPosition.z);
		} else if( index == 2)
		{
			playerRank2.UpdateRankInfos(data, isPvp3);
			playerRank2.transform.gameObject.SetActive(true);
			
			Vector3 gridPosition = playerRanks.transform.localPosition;
			playerRanks.transform.localPosition = new Vector3(gridPosition.x, gridPosition.y - 140 -gap, gridPosition.z);
		} else if( index == 3)
		{
			playerRank3.UpdateRankInfos(data, isPvp3);
			playerRank3.transform.gameObject.SetActive(true);
			
			Vector3 gridPosition = playerRanks.transform.localPosition;
			playerRanks.transform.localPosition = new Vector3(gridPosition.x, gridPosition.y - 140 -gap, gridPosition.z);
		} else if( index > 3)
		{ 
			AddRankRect(data);
		}
	}

	public void AddRankRect(JsonData data) 
	{
		KUIPVPRankListRect r = NGUITools.AddChild(playerRanks.gameObject, pfRankRect).GetComponent<KUIPVPRankListRect>();
		r.UpdateRankInfos(data, isPvp3);
	}
}
