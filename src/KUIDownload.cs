/*
 * Runs a download screen that shows a text progress label and, while the download runs, fills the
 * screen with pictures. ShowBg first adds entries from a JSON text asset into KConfig.texts. If a
 * local config flag is set, it plays three opening images, cross-fading between two textures every
 * five seconds, and then moves on to the hero page. Otherwise it goes straight to the hero page,
 * which cycles hero portraits with a name, a brief and a spoken line every five seconds. The field
 * i is shared by both phases: it indexes the images first and the heroes after. Open hides every
 * picture layer, and Close deactivates the whole screen, which also stops its coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;


public class KUIDownload : MonoBehaviour
{
    public UILabel progress;
    public UITexture bgTex1;
    public UITexture bgTex2;

    /// <summary>
    /// Holds the three opening images; it is filled only in ShowBg when playOpMovieOnStart is set.
    /// </summary>
    private List<Texture2D> opTexList;
    private List<Texture2D> texList;
    /// <summary>
    /// During the slideshow this is the index of the next image in opTexList; during the hero page
    /// it is the index of the next id in sortedIds. Both phases set it to 0 before they start.
    /// </summary>
    int i = 0;

    public UITexture texHero1;
    public UILabel lbHeroName1;
    public UILabel lbHeroClass1;
    public UILabel lbHeroTalk1;
    public UILabel lbHeroBrief1;

    /// <summary>
    /// NGUI draws a higher depth on top, so the texture given depthTop (6) covers the one at
    /// depthDown (5) while it fades in.
    /// </summary>
    private int depthTop=6;
    private int depthDown=5;
    
    /// <summary>
    /// There are 17 ids; NextHero shows them in this order and wraps to the first after the last.
    /// </summary>
    private int[] heroIds = new int[]{
        1,5,24,40,49,
        12,13,14,23,25,
        11,27,29,45,31,
        36,42
    };
    private int[] sortedIds;
    private int hid;

    /// <summary>
    /// Trace with three images: ShowBg shows image 0 and leaves i at 1. The next passes show image
    /// 1 (i=2) and image 2 (i=3). The pass after that finds i equal to Count, only steps i to 4,
    /// and because 4 &gt; Count it hides both textures and starts the hero page. Each image
    /// therefore stays on screen for five seconds.
    /// </summary>
    IEnumerator DelayShowNextBg(){
        yield return new WaitForSeconds(5);
        
        if(opTexList!=null && (i<opTexList.Count)){
            UITexture currentTex,NextTex;
            // Odd i means bgTex1 holds the image on screen, because ShowBg put image 0 on bgTex1
            // and left i at 1; the two textures alternate from there.
            if(i%2==1){
                currentTex=bgTex1;
            }else{
                currentTex=bgTex2;
            }
            if(i%2==1){
                NextTex=bgTex2;
            }else{
                NextTex=bgTex1;
            }
            
            NextBg(NextTex);
            // The outgoing texture drops below first, and then the incoming one, with its alpha
            // restarted at 0, is raised on top.
            currentTex.depth=depthDown;
            Fade(NextTex.GetComponent<TweenAlpha>(),true);
            NextTex.depth=depthTop;
        }else{
            i+=1;
        }
        
        if(i<=opTexList.Count){
            // Yielding on the nested coroutine chains the passes, so each pass starts only after
            // the previous one has finished its wait.
            yield return StartCoroutine(DelayShowNextBg());
        }else{
            bgTex1.gameObject.SetActive(false);
            bgTex2.gameObject.SetActive(false);
            i=0;
            //start hero page
            texHero1.transform.parent.gameObject.SetActive(true);
            NextHero();
            yield return StartCoroutine(DelayShowNextHero());
        }
   }
    private void NextBg(UITexture tex){
        tex.mainTexture=opTexList[i];
        i+=1;
    }

    /// <summary>
    /// Shows a new hero every five seconds and chains itself with no end condition. It keeps
    /// running until the GameObject is deactivated or the coroutine is stopped.
    /// </summary>
    IEnumerator DelayShowNextHero(){
        yield return new WaitForSeconds(5);
        NextHero();
        yield return StartCoroutine(DelayShowNextHero());
    }

    private void NextHero(){
        // Reads sortedIds at the shared index i; ShowBg and the end of the slideshow both reset i
        // to 0 before the first call.
        hid=sortedIds[i];
        KDebug.Log("Show hero "+hid);
        texHero1.mainTexture=(Resources.Load("UI/UI_Characters/UITalk/UITalk_c" + hid) as Texture2D);
        lbHeroName1.text=KConfig.Txt("c_"+hid);
        lbHeroBrief1.text=KConfig.Txt("hd_"+hid);
        lbHeroTalk1.text=KConfig.Txt("say_"+hid+"_3_1");
        i+=1;
        // After the last id (index 16 of the 17) the index wraps back to 0.
        if(i>=sortedIds.Length){
            i=0;
        }
    }
    private void Fade(TweenAlpha tween,bool isFadeIn)
    {
        // Rewinding first makes every call replay a full fade from the new start value, even if
        // the tween has run before.
        tween.ResetToBeginning();
        if (isFadeIn)
        {
            tween.from = 0f;
            tween.to = 1f;
        }
        else
        {
            tween.from = 1f;
            tween.to = 0f;
        }
        tween.PlayForward();
    }
    /// <summary>
    /// Count 3, max 10, dlSize 2048 and maxSize 5242880 give "3(2.0 KB)/10(5.0 MB)". A size of 0 or
    /// less drops its bracketed part, giving "3/10".
    /// </summary>
    public void UpdateProgress(int count, int max, int dlSize, int maxSize)
    {
        progress.text = count.ToString();
        if (dlSize > 0)
        {
            progress.text += "(" + FileSizeStr(dlSize) + ")";
        }
        progress.text += "/" + max.ToString();
        if (maxSize > 0)
        {
            progress.text += "(" + FileSizeStr(maxSize) + ")";
        }
    }

    public void Open()
    {
        gameObject.SetActive(true);
        bgTex1.gameObject.SetActive(false);
        bgTex2.gameObject.SetActive(false);
        texHero1.transform.parent.gameObject.SetActive(false);
    }
    public void ShowBg(){
        bgTex1.gameObject.SetActive(true);
        bgTex2.gameObject.SetActive(true);
        
        // Each top-level key of this JSON asset is written into KConfig.texts under the same key,
        // so the names and lines that NextHero looks up can come from it. If the asset is missing,
        // nothing is added.
        TextAsset ta = Resources.Load("Texts/textHero_jp") as TextAsset;
        if (ta != null)
        {
            JsonData jd = JsonMapper.ToObject(ta.text);
            foreach(string key in jd.Keys){
                KConfig.texts[key]=jd[key].ToString();
            }
        }
        
        i=0;
        // sortedIds refers to the heroIds array itself, so heroes appear in the declared order.
        sortedIds=heroIds;
        if(KLocalConfig.Instance().playOpMovieOnStart){
            opTexList=new List<Texture2D>();
            opTexList.Add(Resources.Load("UIBg/UI_op1") as Texture2D);
            opTexList.Add(Resources.Load("UIBg/UI_op2") as Texture2D);
            opTexList.Add(Resources.Load("UIBg/UI_op3") as Texture2D);
            
            // The flag is cleared and saved, so later calls skip the slideshow unless something
            // sets the flag again.
            KLocalConfig.Instance().playOpMovieOnStart=false;
            KLocalConfig.Instance().Save();
        
            // Image 0 goes on bgTex1, on top, right away and i becomes 1; the coroutine shows the
            // rest.
            NextBg(bgTex1);
            bgTex1.depth=depthTop;
            bgTex2.depth=depthDown;
            StartCoroutine(DelayShowNextBg());
        }else{
            bgTex1.gameObject.SetActive(false);
            bgTex2.gameObject.SetActive(false);
            //start hero page
            texHero1.transform.parent.gameObject.SetActive(true);
            NextHero();
            StartCoroutine(DelayShowNextHero());
        }

    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Divides by 1048576 for MB and by 1024 for KB, with one decimal place. For example, 1536
    /// gives "1.5 KB", 3145728 gives "3.0 MB" and 500 gives "500 Bytes".
    /// </summary>
    private string FileSizeStr(int bytes)
    {
        string result = string.Empty;
        if (bytes >= 1048576)
        {
            result = (bytes / 1048576.0f).ToString("F1") + " MB";
        }
        else if (bytes >= 1024)
        {
            result = (bytes / 1024.0f).ToString("F1") + " KB";
        }
        else
        {
            result = bytes.ToString() + " Bytes";
        }
        return result;
    }
}
