/*
 * Renders a project's entries for a date range as a paginated report, draws each page onto a
 * bitmap, encodes it as JPEG, and wraps the JPEGs in a minimal hand-built PDF. Select computes the
 * figures: the opening balance is the project's base opening plus the impact of every entry dated
 * before the range, and the in-range entries are then added on top to give the closing balance.
 * The range Write draws up to 20 entries per page and collects the page images in order.
 * WriteImages assembles the PDF objects, cross-reference table and trailer in memory, then writes
 * a temporary file beside the target and swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace GarteFen {
 public static class MonthlyPdf {
  private static readonly Color Ink=Color.FromArgb(23,40,69);
  private static readonly Color Muted=Color.FromArgb(108,122,144);

  /// <summary>
  /// Text is vertically centred in its bounds and cut with an ellipsis when it overflows. Sizes are
  /// in pixels, so they map directly onto bitmap coordinates, and the font, brush and format are
  /// created and disposed on every call.
  /// </summary>
  private static void Text(Graphics g,string text,float size,bool bold,RectangleF bounds,Color color,StringAlignment align=StringAlignment.Near){
   using(var font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))
   using(var brush=new SolidBrush(color))using(var format=new StringFormat{Alignment=align,LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter})g.DrawString(text,font,brush,bounds,format);
  }

  /// <summary>
  /// Turns any day of a month into that month's first and last day, dropping the time. For example,
  /// a day in a 30-day month gives the 1st through the 30th, since the 1st of the next month minus
  /// one day lands on the 30th.
  /// </summary>
  public static void Write(string path,Project p,DateTime month){
   var first=new DateTime(month.Year,month.Month,1);
   Write(path,p,first,first.AddMonths(1).AddDays(-1));
  }

  /// <summary>
  /// Bounds are compared as "yyyy-MM-dd" strings with ordinal comparison, which matches
  /// chronological order for four-digit years, and a null bound leaves that side open. The sum
  /// stays an exact decimal and is rounded only when stored, so closing rounds the exact total
  /// rather than adding rounded parts.
  /// </summary>
  public static ReportSelection Select(Project p,DateTime? from,DateTime? to){
   if(from!=null&&to!=null&&from.Value.Date>to.Value.Date)throw new Exception("Neplatné rozmezí dat.");
   string first=from==null?null:from.Value.ToString("yyyy-MM-dd"),last=to==null?null:to.Value.ToString("yyyy-MM-dd");
   var entries=Logic.Ordered(p);decimal opening=Logic.OpeningExact(p);
   // With no start bound this adds nothing, so the opening is just the project's base opening.
   foreach(var e in entries.Where(e=>first!=null&&String.CompareOrdinal(e.date,first)<0))opening+=Logic.ExactImpact(p,e);
   var selected=new ReportSelection{opening=Logic.Round(opening),entries=entries.Where(e=>(first==null||String.CompareOrdinal(e.date,first)>=0)&&(last==null||String.CompareOrdinal(e.date,last)<=0)).ToList()};
   // Continues from the unrounded pre-range total, not from selected.opening.
   foreach(var e in selected.entries)opening+=Logic.ExactImpact(p,e);
   selected.closing=Logic.Round(opening);
   return selected;
  }

  public static void Write(string path,Project p,DateTime? from,DateTime? to){
   var selection=Select(p,from,to);
   // Running is computed from the whole project and looked up by entry id, so every selected entry
   // must have a key in it or the indexer throws.
   var entries=selection.entries;long opening=selection.opening,closing=selection.closing;var running=Logic.Running(p);
   string period=(from==null&&to==null)?"Kompletní přehled · všechny uložené položky":(from==null?"Začátek":from.Value.ToString("d. M. yyyy"))+" – "+(to==null?"konec":to.Value.ToString("d. M. yyyy"));
   // Ceiling division at 20 rows per page: 41 entries give (41+19)/20 = 3 pages, and zero entries
   // still give one page.
   int pages=Math.Max(1,(entries.Count+19)/20);var images=new List<byte[]>();
   for(int pg=0;pg<pages;pg++){
    using(var bmp=new Bitmap(1240,1754))using(var g=Graphics.FromImage(bmp)){
     // The wordmark is drawn 240 px wide, with its height scaled by the artwork's own aspect
     // ratio.
     g.Clear(Color.White);g.SmoothingMode=SmoothingMode.AntiAlias;g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;g.DrawImage(BrandWordmark.LightArtwork,new RectangleF(90,57,240,240.0f*BrandWordmark.LightArtwork.Height/BrandWordmark.LightArtwork.Width));
     Text(g,p.name,34,true,new RectangleF(90,120,1060,60),Ink);Text(g,period,24,false,new RectangleF(90,180,1060,40),Muted);
     using(var summary=RoundPanel.Shape(new Rectangle(90,245,1060,125),18))using(var c=new SolidBrush(Color.FromArgb(240,244,252)))g.FillPath(c,summary);
     // Modes "payments" and "personal" get their own labels, and any other mode falls through to
     // the debt wording.
     Text(g,p.mode=="payments"?"Zaplaceno před obdobím":p.mode=="personal"?"Zůstatek na začátku":"Dluh na začátku",17,false,new RectangleF(115,260,490,30),Muted);
     Text(g,Logic.Cash(p.currency,opening),30,true,new RectangleF(115,300,490,48),Ink);
     Text(g,p.mode=="payments"?"Zaplaceno na konci období":p.mode=="personal"?"Zůstatek na konci":"Dluh na konci",17,false,new RectangleF(650,260,470,30),Muted);
     Text(g,Logic.Cash(p.currency,closing),30,true,new RectangleF(650,300,470,48),Ink);
     // Spend counts kinds a, b, refundA and refundB (plus custom in personal mode), with refunds
     // subtracted: a 500 and a refundA of 120 give 380. Repay is paid minus reverse.
     long spend=entries.Where(e=>Array.Exists(new[]{"a","b","refundA","refundB"},k=>k==e.kind)||(p.mode=="personal"&&e.kind=="custom")).Sum(e=>e.kind.StartsWith("refund")?-e.amount:e.amount),repay=entries.Where(e=>e.kind=="paid"||e.kind=="reverse").Sum(e=>e.kind=="paid"?e.amount:-e.amount);
     Text(g,p.mode=="payments"?"Počet plateb: "+entries.Count+"    |    Zaplaceno za období: "+Logic.Cash(p.currency,entries.Where(e=>e.kind=="custom").Sum(e=>e.amount)):"Výdaje po vratkách: "+Logic.Cash(p.currency,spend)+(p.mode=="personal"?"    |    Příjmy: "+Logic.Cash(p.currency,entries.Where(e=>e.kind=="loan").Sum(e=>e.amount)):"    |    Čisté splátky: "+Logic.Cash(p.currency,repay))+"    |    Položek: "+entries.Count,18,false,new RectangleF(90,387,1060,40),Muted);
     using(var c=new SolidBrush(Color.FromArgb(246,248,252)))g.FillRectangle(c,90,450,1060,46);Text(g,"Datum",16,true,new RectangleF(100,450,95,46),Muted);Text(g,"Popis a kategorie",16,true,new RectangleF(210,450,365,46),Muted);
     Text(g,"Typ",16,true,new RectangleF(585,450,185,46),Muted);Text(g,"Částka",16,true,new RectangleF(775,450,160,46),Muted,StringAlignment.Far);Text(g,p.mode=="payments"?"Celkem zaplaceno":p.mode=="personal"?"Zůstatek":"Dluh po položce",16,true,new RectangleF(955,450,185,46),Muted,StringAlignment.Far);
     int row=0;
     // Row i sits at y = 500 + 52·i, so the 20th row starts at 1488 and its separator at 1538,
     // above the footnotes at 1570.
     foreach(var e in entries.Skip(pg*20).Take(20)){
      int y=500+row*52;
      // Any kind not matched earlier, including "b", falls through to the debtor-paid label.
      string kind=e.kind=="budgetIncome"?"Příjem":e.kind=="budgetExpense"?"Výdaj":e.kind=="budgetRefund"?"Vrácený výdaj":e.kind=="custom"?e.paymentName:e.kind=="loan"?(p.mode=="personal"?"Příjem":"Půjčka"):e.kind=="paid"?"Splátka":e.kind=="reverse"?"Opačná platba":e.kind=="refundA"?"Vratka: "+p.creditor:e.kind=="refundB"?"Vratka: "+p.debtor:e.kind=="a"?p.creditor+" platil/a":p.debtor+" platil/a";
      if(p.mode=="personal"&&e.kind=="a")kind="Výdaj";
      if(p.mode=="personal"&&e.kind=="refundA")kind="Vrácený výdaj";
      // The entry's own share overrides the project share and is divided by 100 before the percent
      // sign, so 5000 shows as "50 %".
      if(p.mode!="personal"&&p.mode!="payments"&&new[]{"a","b","refundA","refundB"}.Contains(e.kind))kind+="\n"+(e.personal?"Osobní výdaj":"Podíl: "+((decimal)(e.share??p.share)/100).ToString("0.##")+" %");
      // Dates must be exactly "yyyy-MM-dd", or ParseExact throws and the whole report fails.
      Text(g,DateTime.ParseExact(e.date,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture).ToString("d.M.yyyy"),14,false,new RectangleF(100,y,95,48),Ink);
      // The amount font drops from 17 to 15 px when the formatted text is longer than 16
      // characters.
      Text(g,e.description+(string.IsNullOrWhiteSpace(e.note)?"":" · "+e.note)+(e.category!=""?"\n"+e.category:""),16,false,new RectangleF(210,y,365,48),Ink);Text(g,kind,15,false,new RectangleF(585,y,185,48),Muted);Text(g,Logic.Cash(p.currency,e.amount),Logic.Cash(p.currency,e.amount).Length>16?15:17,false,new RectangleF(775,y,160,48),Ink,StringAlignment.Far);
      Text(g,Logic.Cash(p.currency,running[e.id]),Logic.Cash(p.currency,running[e.id]).Length>16?15:17,true,new RectangleF(955,y,185,48),Ink,StringAlignment.Far);
      using(var pen=new Pen(Color.FromArgb(230,235,243)))g.DrawLine(pen,90,y+50,1150,y+50);row++;
     }
     if(entries.Count==0)Text(g,"V tomto období nejsou jednotlivě evidované položky.",20,false,new RectangleF(100,550,1040,60),Muted);
     // This checks all selected entries, not just this page's rows, so the note repeats on every
     // page.
     if(Logic.HasSharedExpensesForReport(p)&&entries.Any(e=>new[]{"a","b","refundA","refundB"}.Contains(e.kind)))Text(g,"Procentní podíl ve výpisu patří účastníkovi "+p.debtor+".",14,false,new RectangleF(90,1570,1060,28),Muted);
     Text(g,p.mode=="payments"?"Přehled obsahuje pouze skutečně zapsané platby. Neobsahuje předpis ani nedoplatek.":"Počáteční souhrny bez data: půjčky / příjmy "+Logic.Cash(p.currency,p.open.loan)+", splátky "+Logic.Cash(p.currency,p.open.paid)+", výdaje "+Logic.Cash(p.currency,p.open.a+p.open.b)+".",14,false,new RectangleF(90,1605,1060,35),Muted);
     Text(g,"Vytvořeno "+DateTime.Now.ToString("d.M.yyyy HH:mm")+"  |  Strana "+(pg+1)+" / "+pages,15,false,new RectangleF(90,1650,1060,30),Muted);
     // First throws if no JPEG encoder is installed. Each page is saved at quality 91 and kept in
     // memory until all pages are done.
     using(var stream=new MemoryStream()){var codec=ImageCodecInfo.GetImageEncoders().First(x=>x.MimeType=="image/jpeg");using(var parameters=new EncoderParameters(1)){parameters.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,91L);bmp.Save(stream,codec,parameters);}images.Add(stream.ToArray());}
    }
   }
   WriteImages(path,images);
  }
  /// <summary>
  /// Object ids are 1 for the catalog, 2 for the page tree, then three per page (page, image,
  /// content). Offsets must be appended in id order because the cross-reference table lists them
  /// sequentially, and index 0 stands for the free object 0.
  /// </summary>
  internal static void WriteImages(string path,List<byte[]> images){
   using(var stream=new MemoryStream()){Action<string>output=s=>{var bytes=Encoding.ASCII.GetBytes(s);stream.Write(bytes,0,bytes.Length);};var offsets=new List<long>{0};Action<int,string>add=(id,content)=>{offsets.Add(stream.Position);output(id+" 0 obj\n"+content+"\nendobj\n");};output("%PDF-1.4\n%portable-report\n");
   add(1,"<< /Type /Catalog /Pages 2 0 R >>");add(2,"<< /Type /Pages /Count "+images.Count+" /Kids ["+string.Join(" ",Enumerable.Range(0,images.Count).Select(i=>(3+i*3)+" 0 R"))+"] >>");
   // Page i uses ids 3+3i, 4+3i and 5+3i, so the second page is 6, 7, 8. The image object is
   // written by hand because its JPEG bytes are binary. Its declared size of 1240×1754 must match
   // the bitmaps, and the content stream scales it to the full 595.28×841.89-point page.
   for(int i=0;i<images.Count;i++){int page=3+i*3,image=page+1,content=page+2;add(page,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Resources << /XObject << /Im0 "+image+" 0 R >> >> /Contents "+content+" 0 R >>");var data=images[i];offsets.Add(stream.Position);output(image+" 0 obj\n<< /Type /XObject /Subtype /Image /Width 1240 /Height 1754 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length "+data.Length+" >>\nstream\n");stream.Write(data,0,data.Length);output("\nendstream\nendobj\n");string placement="q\n595.28 0 0 841.89 0 0 cm\n/Im0 Do\nQ\n";add(content,"<< /Length "+Encoding.ASCII.GetByteCount(placement)+" >>\nstream\n"+placement+"endstream");}
   // Each cross-reference entry is a fixed 20 bytes: a ten-digit offset, a five-digit generation,
   // the flag, then a space and newline.
   long xref=stream.Position;output("xref\n0 "+offsets.Count+"\n0000000000 65535 f \n");foreach(long offset in offsets.Skip(1))output(offset.ToString("0000000000")+" 00000 n \n");
   output("trailer\n<< /Size "+offsets.Count+" /Root 1 0 R >>\nstartxref\n"+xref+"\n%%EOF\n");
   // The temporary file sits in the target's directory so Replace and Move stay on one volume.
   var target=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)),".pdf-"+Guid.NewGuid().ToString("N").Substring(0,12));
   // CreateNew fails rather than overwrite an existing name, and WriteThrough with Flush(true)
   // pushes the bytes to disk before the swap. If Replace throws an IOException, the code falls
   // back to copying over the target, and the finally block removes any leftover temporary file.
   try{using(var file=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){var data=stream.ToArray();file.Write(data,0,data.Length);file.Flush(true);}if(File.Exists(path)){try{File.Replace(target,path,null,true);}catch(IOException){File.Copy(target,path,true);File.Delete(target);}}else File.Move(target,path);}
   finally{if(File.Exists(target))File.Delete(target);}
  }
 }
}
}
