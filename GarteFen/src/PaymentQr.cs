/*
 * Builds a 37×37 QR symbol from an ASCII payload and paints it. The constructor packs the bytes
 * into 108 data codewords, appends 26 Reed-Solomon parity bytes and places the fixed patterns. It
 * then fills the free modules in zigzag order with masked data bits, and Draw builds a fresh
 * symbol on each call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GarteFen
{
 /// <summary>QR code model 2, bajtový režim, opravná úroveň L, maska 0, verze 5 (nejvýše 106 bajtů).</summary>
 internal sealed class PaymentQr
 {
  const int Size=37, DataBytes=108, ParityBytes=26;
  readonly bool[,] modules=new bool[Size,Size], reserved=new bool[Size,Size];
  PaymentQr(string payload)
  {
   var bytes=System.Text.Encoding.ASCII.GetBytes(payload);
   if(bytes.Length>106) throw new ArgumentException("Platební QR je příliš dlouhé.");
   var bits=new List<int>();
   // 106 bytes give 4+8+848=860 bits, and the 4 terminator bits then fill exactly 864 = 108×8.
   Append(bits,4,4); Append(bits,bytes.Length,8);
   foreach(var x in bytes) Append(bits,x,8);
   Append(bits,0,Math.Min(4,DataBytes*8-bits.Count));
   while(bits.Count%8!=0)bits.Add(0);
   var data=new List<byte>();
   for(int i=0;i<bits.Count;i+=8){int v=0;for(int j=0;j<8;j++)v=(v<<1)|bits[i+j];data.Add((byte)v);}
   for(int i=0;data.Count<DataBytes;i++)data.Add((byte)(i%2==0?0xEC:0x11));
   var divisor=new byte[ParityBytes]; divisor[ParityBytes-1]=1; int p=1;
   // Builds the generator polynomial as the product of (x − 2^i) for i=0..25 in GF(256); parity is
   // the remainder of the data divided by it.
   for(int i=0;i<ParityBytes;i++){for(int j=0;j<ParityBytes;j++){divisor[j]=(byte)Multiply(divisor[j],p); if(j+1<ParityBytes)divisor[j]^=divisor[j+1];}p=Multiply(p,2);}
   var parity=new byte[ParityBytes];
   foreach(byte x in data){int f=x^parity[0]; for(int i=0;i<ParityBytes;i++)parity[i]=(byte)((i+1<ParityBytes?parity[i+1]:0)^Multiply(divisor[i],f));}
   data.AddRange(parity);
   for(int i=0;i<Size;i++){Set(6,i,i%2==0);Set(i,6,i%2==0);}
   Finder(3,3);Finder(Size-4,3);Finder(3,Size-4);
   for(int dy=-2;dy<=2;dy++)for(int dx=-2;dx<=2;dx++)Set(30+dx,30+dy,Math.Max(Math.Abs(dx),Math.Abs(dy))!=1);
   int format=30660;
   for(int i=0;i<6;i++)Set(8,i,Bit(format,i));Set(8,7,Bit(format,6));Set(8,8,Bit(format,7));Set(7,8,Bit(format,8));for(int i=9;i<15;i++)Set(14-i,8,Bit(format,i));
   for(int i=0;i<8;i++)Set(Size-1-i,8,Bit(format,i));for(int i=8;i<15;i++)Set(8,Size-15+i,Bit(format,i));Set(8,29,true);
   int q=0;
   for(int right=Size-1;right>=1;right-=2)
   {
    if(right==6)right=5;
    for(int step=0;step<Size;step++)
    {
     // Column pairs alternate direction, starting upward at the right edge; reserved modules are
     // skipped, and bits past the data are light before masking.
     int y=((right+1)&2)==0?Size-1-step:step;
     for(int k=0;k<2;k++)
     {
      int x=right-k;
      if(reserved[x,y])continue;
      bool dark=q<data.Count*8 && Bit(data[q/8],7-(q%8));
      modules[x,y]=dark^((x+y)%2==0);
      q++;
     }
    }
   }
  }
  static void Append(List<int> bits,int value,int count){for(int i=count-1;i>=0;i--)bits.Add((value>>i)&1);}
  static bool Bit(int value,int index){return ((value>>index)&1)!=0;}
  /// <summary>
  /// GF(256) multiplication modulo 0x11d, taking y bit by bit from the top; for example,
  /// Multiply(0x80,2) gives 0x100, which reduces to 0x1d.
  /// </summary>
  static int Multiply(int x,int y){int z=0;for(int i=7;i>=0;i--){z=(z<<1)^((z>>7)*0x11d);z^=((y>>i)&1)*x;}return z;}
  void Set(int x,int y,bool dark){modules[x,y]=dark;reserved[x,y]=true;}
  void Finder(int cx,int cy){for(int dy=-4;dy<=4;dy++)for(int dx=-4;dx<=4;dx++){int x=cx+dx,y=cy+dy;if(x<0||y<0||x>=Size||y>=Size)continue;int r=Math.Max(Math.Abs(dx),Math.Abs(dy));Set(x,y,!(r==2 || r==4));}}
  public static void Draw(Graphics g,string payload,int x,int y,int scale)
  {
   var qr=new PaymentQr(payload);
   // The white square adds a 4-module quiet border on each side, so it is (37+8)×scale pixels
   // wide.
   g.FillRectangle(Brushes.White,x,y,(Size+8)*scale,(Size+8)*scale);
   for(int yy=0;yy<Size;yy++)for(int xx=0;xx<Size;xx++)if(qr.modules[xx,yy])g.FillRectangle(Brushes.Black,x+(xx+4)*scale,y+(yy+4)*scale,scale,scale);
  }
 }
}
