/*
 * Builds a review window in code: a column of wrapped text lines and photo thumbnail grids,
 * followed by a checkbox, a confirm button and a close button. The `rakuyaExecution` flag switches
 * between a short pre-publish notice and a detailed comparison view, which adds stored review
 * data, optional price, area and yield lines, and photo groups taken from the plan's reorder
 * indexes. The confirm button is enabled only while the checkbox is ticked. A click sets
 * DialogResult to true unless one of the 30-minute age checks stops it first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RealtorAuto.Core;
namespace RealtorAuto.Desktop;
public sealed class PortalDraftPreviewWindow:Window
{
    public PortalDraftPreviewWindow(PortalDraftPlan plan,bool rakuyaExecution=false)
    {
        // Evaluated once, when the window is built. Content validation must pass, and in
        // `rakuyaExecution` mode one more condition must also hold: the filler can execute, the
        // photos are not ready, or publishing is blocked.
        var canContinue=PublicationService.ValidatePortalDraftContent(plan.Content)&&(!rakuyaExecution||RakuyaDraftFiller.CanExecute(plan)||!plan.PhotosReady||plan.PublishingBlockedByRakuya);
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
        line(rakuyaExecution?"就到這裡，樂屋已經填上、尚未發布":"就到這裡，我還沒有發布",22);
        line(rakuyaExecution
            ?"我已經依 Phase0 路線與原網站資料填上並圈選房屋。請開啟此分頁檢查價格、定期收益、建物面積、地址、建築年月、備註與照片。確認無誤後按「檢查完畢，可以送出審查」；輸入、登入或驗證界面會取代填寫區，圈選與填色也會顯示目前頁面狀態。發布將另行啟用。"
            :"我還沒有把內容送到房仲王。請先檢查價格、定期收益、建物面積、地址、建築年月、備註與照片；確認無誤後，才請我準備發布。");
        if(rakuyaExecution)
        {
            // The review comes from the filler when it can execute and otherwise from the plan,
            // and it may be null; a null review skips the summary and photo sections.
            PortalRakuyaFrozenReview? review=RakuyaDraftFiller.CanExecute(plan)?RakuyaDraftFiller.FrozenReview():plan.RakuyaReview;
            string mismatch="原網站資料需要覆蓋或補讀，我會先停下來等新核對結果。";
            if(review is not null)
            {
                line($"原網站資料摘要（7月重新核對：{review.CheckedAt:yyyy/MM/dd HH:mm}）：");
                line($"仲介會社：{review.BrokerInformation.Lines[0]}");
                line($"物件編號 {review.BrokerInformation.ManagementNumber}｜管理分類「{review.BrokerInformation.ClassificationBookDescription}」｜內部登錄 {review.ComparisonResult!.InternalRecordDate:M}/{review.ComparisonResult.InternalRecordDate.Day}");
                line($"屋名「{plan.OriginalPropertyNameSummary}」→「{plan.ComparisonResult!.SuggestedDraftPropertyName}」");
                line($"本次核對橋中心：{review.Bridge.Lines[0]}");
                // The price, area and yield lines each appear only when the matching plan.Include
                // flag is set.
                if(plan.Include.RentSwitch)line($"房賃料「{plan.OriginalPriceSummary}」沿用");
                if(plan.Include.BuildingArea)line($"延床建物面積「{plan.OriginalAreaSummary}」沿用");
                string construction=new ConstructionDateRange(review.ComparisonResult.ExistingConstructionDate!).ToSuumoRange();
                line($"建物年月「{review.ComparisonResult.ExistingConstructionDate!.Summary}」沿用（SUUMO {construction}）");
                if(plan.Include.RentalYield)line($"年間収入「{plan.OriginalYieldSummary}」沿用");
                photos(review.Photos,"原網站維護照片順序");
                selected(plan.RakuyaPhotoReorder!.BookBoundaries,"房賃料調書邊界：第 1 / 2 / 3 / 4 / 5 張，以下原頁順序不變");
                selected(plan.RakuyaPhotoReorder.BuildingInformationBoundaries,"建物調書邊界：共 9 或 10 張；編號回到第 1 張後開始；末張專有部分");
                selected(plan.RakuyaPhotoReorder.BuildingOutdoor,"房仲網新順序：レイアウト一式 → 建物調書邊界 → 夜景 → エントランス・エレベーター");
                photos(review.ExitPhotos,"原網站的退室清掃照片，本次不送出");
            }
            else mismatch+="\r\n核對資料不存在。";
            // When the comparison has a summary, the mismatch notice is appended to it; otherwise
            // a fully-matching message is shown.
            line(plan.ComparisonResult?.Summary!=null?plan.ComparisonResult.Summary+"（請以房仲網畫面上的3.9萬円為準）"+"\r\n"+mismatch:"原網站與房仲王內容完全一致。");
            line("物件名稱有略過旁線型時SUUMO會自動刪掉，所以原網站不會拿屋名當基準；看原網站和房仲王的寫法一致就是正確。冒號一定照原樣；屋名真的改寫才會停下來，確認新稱呼或請房東簽名後才放行。");
            line("審查結果會寫入 RakuyaReviewResult.json；同時製作封面、06、XX/樓層與圖集建物照。原網站資料或照片歸類任一項未符時，會先打開房仲王由我填上並圈選房賃料調書邊界後停下，等你看完再放行。");
            // If review is null, the map-point part of this line comes out empty.
            line($"地址「{plan.ComparisonResult!.DraftAddress}」會依原網站的都府県/市区郡/以下填入；{review?.MapPoint.Lines[0]}；橋下隅田川、三ツ目通り與清澄通り會停下；本頁面生命週期內不重複寫入。");
            line(plan.Include.OldPhotoLabels?"舊編號將繼續當SUUMO備註，但需先補入siミ記懋ス|i宝く記ミ保懋つ」與時期".Replace("ミ","のの").Replace("懋","は").Replace("つ","に").Replace("宝","ん").Replace("|","・")+"替代，紙本備份才不會缺少資訊。":"封面留空；照片區已再次核對「1F」字樣後，只製作房仲網可接受的預設照片名稱；要保留舊編號請打勾、先補上格式，再重新預覽。");
            line(plan.Include.OriginalConstructionDate?"只有年月的建年月日與原web一致；沒有日期時SUUMO送出15號。的確月份一致時允許，日期不一致仍會停下。":"舊建年月日可作修理年月，核對過再由纭佹櫥再放。");
            line("彌生的發音「懋samusuke，讀作yayoi」會完整保留，供人看名稱了解現狀；內容以房賃料調書、我的資料與建物調書為準。套房／洋室不是房號，不會被當成成5最後留下的部分專有。送出前會確認9/10張、房賃料調書邊界1/2/3/4/5、維護照片10/1/2/3/4/5…/8，以及新頁面為9/10、1-10，單號或同單號不同照片會停下。");
        }
        var confirm=new Button{Content="檢查完畢，可以送出審查",IsEnabled=false,Padding=new Thickness(18,10,18,10)};
        // Unticking disables confirm again, so confirm is enabled only while the checkbox is
        // ticked.
        var agree=new CheckBox{Content="我已核對以上內容"};agree.Checked+=(_,_)=>confirm.IsEnabled=true;agree.Unchecked+=(_,_)=>confirm.IsEnabled=false;
        // The age checks run only when canContinue is true or in `rakuyaExecution` mode; otherwise
        // the click goes straight to setting DialogResult to true.
        confirm.Click+=(_,_)=>{if(canContinue|rakuyaExecution)
            {if(DateTimeOffset.UtcNow-openedAt>TimeSpan.FromMinutes(30)||rakuyaExecution&&DateTimeOffset.UtcNow-plan.PreparedAt>TimeSpan.FromMinutes(30)){confirm.IsEnabled=false;MessageBox.Show(this,"這個已開啟的核對畫面超過30分鐘；為避免照片、價格或位置在等待時改變，請關閉後再開啟。","請重新核對");return;}
            // This check reads plan.RakuyaReview at click time, which may not be the review shown
            // above.
            var currentReview=plan.RakuyaReview;if(currentReview!=null&&DateTimeOffset.UtcNow-currentReview.CheckedAt>TimeSpan.FromMinutes(30)){confirm.IsEnabled=false;MessageBox.Show(this,"原網站資料的核對已超過30分鐘；請重新讀取並產生預覽。","請重新核對");return;}
            }DialogResult=true;};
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
