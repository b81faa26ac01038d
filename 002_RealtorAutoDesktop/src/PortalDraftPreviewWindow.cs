/*
 * Builds a review window in code: a column of wrapped text lines and photo thumbnail grids,
 * followed by a checkbox, a confirm button and a close button. The plan's text and photos are shown
 * by section, with a notice for each change the caller allows. A Rakuya plan with a frozen review
 * (`rakuyaExecution`) adds the review's field rows, notes and original photos. The confirm button is enabled only while the checkbox is ticked. A click sets
 * DialogResult to true only while the frozen photos and review still match, and unless one of
 * the 30-minute age checks stops it first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RealtorAuto.Core;
namespace RealtorAuto.Desktop;
public sealed class PortalDraftPreviewWindow:Window
{
    public PortalDraftPreviewWindow(PortalDraftPlan plan,bool includeOverwriteField=false,bool includeAddress=false,bool includeRakuyaDiscard=false,bool saveRenewalAsAuthorized=false)
    {
        // A Rakuya plan with a frozen review shows the detailed comparison view.
        var rakuyaExecution=plan.Identity.Portal==PropertyPortal.Rakuya&&plan.RakuyaReview is not null;
        // Evaluated once, when the window is built: every frozen photo and the frozen review must
        // still match their files.
        var canContinue=true;
        try{foreach(var photo in plan.Photos)PublicationService.VerifyPhoto(photo);plan.RakuyaReview?.Verify();}
        catch(Exception ex) when(ex is InvalidOperationException or InvalidDataException or IOException){canContinue=false;}
        var body=new StackPanel{Margin=new Thickness(24)};
        // Start time for the 30-minute limit on how long the window may stay open before
        // confirming.
        var openedAt=DateTimeOffset.UtcNow;
        // Appends one wrapped text block with a 14-pixel gap below; the default size 17 is used
        // for body text.
        void line(string value,double size=17)=>body.Children.Add(new TextBlock{Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
        // Shows a heading with the photo count, then one thumbnail per photo labelled with the
        // heading and a 1-based index; each file is passed to VerifyPhoto before its image is
        // loaded.
        void photos(PortalRakuyaReviewPhoto[] photos,string heading)
        {
            line($"{heading}：{photos.Length} 張",20);var panel=new WrapPanel();body.Children.Add(panel);
            foreach(var (photo,i) in photos.Select((p,i)=>(p,i)))
            {
                PublicationService.VerifyPhoto(photo.File);
                var stack=new StackPanel{Width=275,Margin=new Thickness(0,0,16,16)};
                stack.Children.Add(new System.Windows.Controls.Image{Source=AppViewModel.Picture(photo.File.Path,550),Height=200,Stretch=System.Windows.Media.Stretch.Uniform});
                stack.Children.Add(new TextBlock{Text=$"{heading} {i+1}",Margin=new Thickness(0,6,0,0)});panel.Children.Add(stack);
            }
        }
        // Like photos, but shows entries of plan.Photos picked by index, labels each with
        // plan.PhotoLabel, and writes a heading only when one is given.
        void selected(IEnumerable<int> indexes,string? heading=null)
        {
            if(heading is not null)line(heading,20);var panel=new WrapPanel();body.Children.Add(panel);
            foreach(var index in indexes)
            {
                var photo=plan.Photos[index];
                PublicationService.VerifyPhoto(photo);
                var stack=new StackPanel{Width=275,Margin=new Thickness(0,0,16,16)};
                stack.Children.Add(new System.Windows.Controls.Image{Source=AppViewModel.Picture(photo.Path,550),Height=200,Stretch=System.Windows.Media.Stretch.Uniform});
                stack.Children.Add(new TextBlock{Text=plan.PhotoLabel(index),Margin=new Thickness(0,6,0,0)});panel.Children.Add(stack);
            }
        }
        line(rakuyaExecution?"就到這裡，樂屋原物件已讀取並固定、尚未回填":"就到這裡，我還沒有送出",22);
        line($"{plan.PortalLabel}｜{plan.EntrustmentLabel}｜{plan.Facts.Title}｜{plan.Facts.DisplayPrice}");
        line(plan.Description);
        if(!string.IsNullOrWhiteSpace(plan.Disclosure))line(plan.Disclosure);
        if(!canContinue)line("照片或原網站資料已與準備時不同，請關閉後重新核對。");
        // The notices name what this continuation is allowed to change on the portal.
        if(includeOverwriteField)line("網站上的原欄位會改成以上內容。");
        if(includeAddress)line($"地址會填入「{plan.Facts.Address}」。");
        if(includeRakuyaDiscard)line("樂屋原有的房屋照片與格局圖會被以下照片取代。");
        if(saveRenewalAsAuthorized)line("核對完成後按下確認，即同意這次回填的儲存。");
        if(plan.PhotoSections is {} sections)
        {
            selected(sections.HousingIndexes,"房屋照片");
            if(sections.LayoutIndex is {} layout)selected([layout],"格局圖");
        }
        else selected(Enumerable.Range(0,plan.Photos.Length),"照片");
        if(rakuyaExecution)
        {
            var review=plan.RakuyaReview!;
            line($"原網站資料摘要（核對時間：{review.CheckedAt.ToOffset(TimeSpan.FromHours(8)):yyyy/MM/dd HH:mm}）：原編號 {review.ExistingId}｜{review.MemberEmail}");
            // Changed rows first, each with its original and proposed value.
            foreach(var field in review.Fields.OrderByDescending(f=>f.Changed))
                line(field.Changed?$"{field.Label}：「{field.Original}」→「{field.Proposed}」{field.Note}":$"{field.Label}：「{field.Original}」沿用 {field.Note}",15);
            foreach(var note in review.Notes)line(note,15);
            photos(review.OriginalHousing,"原網站房屋照片");
            photos(review.OriginalLayouts,"原網站格局圖");
        }
        var confirm=new Button{Content="檢查完畢，可以送出審查",IsEnabled=false,Padding=new Thickness(18,10,18,10)};
        // Unticking disables confirm again, so confirm is enabled only while the checkbox is
        // ticked.
        var agree=new CheckBox{Content="我已核對以上內容"};agree.Checked+=(_,_)=>confirm.IsEnabled=true;agree.Unchecked+=(_,_)=>confirm.IsEnabled=false;
        // A click does nothing unless canContinue is true; the age checks then run before
        // DialogResult is set to true.
        confirm.Click+=(_,_)=>{if(canContinue)
            {if(DateTimeOffset.UtcNow-openedAt>TimeSpan.FromMinutes(30)||rakuyaExecution&&DateTimeOffset.UtcNow-plan.PreparedAt>TimeSpan.FromMinutes(30)){confirm.IsEnabled=false;MessageBox.Show(this,"這個已開啟的核對畫面超過30分鐘；為避免照片、價格或位置在等待時改變，請關閉後再開啟。","請重新核對");return;}
            // This check reads plan.RakuyaReview at click time, which may not be the review shown
            // above.
            var currentReview=plan.RakuyaReview;if(currentReview!=null&&DateTimeOffset.UtcNow-currentReview.CheckedAt>TimeSpan.FromMinutes(30)){confirm.IsEnabled=false;MessageBox.Show(this,"原網站資料的核對已超過30分鐘；請重新讀取並產生預覽。","請重新核對");return;}
            DialogResult=true;}};
        // IsCancel lets Esc trigger this button; closing without setting DialogResult means
        // ShowDialog does not return true.
        var cancel=new Button{Content=rakuyaExecution?"關閉":"先不發布",Margin=new Thickness(10,0,0,0),Padding=new Thickness(16,10,16,10),IsCancel=true,Name="Cancel"};
        cancel.Click+=(_,_)=>Close();
        Title=rakuyaExecution?"檢查樂屋的編輯結果":"準備發布前，我還沒送出";
        // The button row sits inside the scrolled content, so it scrolls together with the review
        // text.
        Content=new ScrollViewer{VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,Content=new StackPanel{Margin=new Thickness(24)
            ,Children={body,new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Children={agree,confirm,cancel}}}}};
    }
}
