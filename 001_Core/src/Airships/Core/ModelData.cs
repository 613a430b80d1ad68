/*
 * Parses a binary model of 1 to 64 named parts, each with a parent, an offset, a material,
 * vertices and triangle indices. Anything outside fixed limits is rejected with
 * InvalidDataException. Read drives the parse. Integer, Text and Number each read one value with
 * BinaryReader, which is little-endian, and range-check it as it is read. The VAM2 signature
 * enables wide UVs and a per-vertex material slot, while VAM1 fixes the slot at 0.
 */
using System;using System.IO;using System.Text;namespace Airships.Core{public sealed class ModelData{public readonly ModelPart[] Parts;public readonly bool DirectUV;private ModelData(ModelPart[] parts,bool directUV){Parts=parts;DirectUV=directUV;}
/// <summary>
/// A parent must name an earlier part, so parents come before children and no cycle can form.
/// Normals need a squared length of 0.95..1.05. VAM1 UVs must lie in 0..1 and VAM2 UVs within ±100.
/// Truncated input and trailing bytes both fail, and the stream is left open.
/// </summary>
public static ModelData Read(Stream stream){if(stream==null)throw new ArgumentNullException("stream");try{using(BinaryReader r=new BinaryReader(stream,Encoding.ASCII,true)){string sig=Encoding.ASCII.GetString(r.ReadBytes(4));bool direct=sig=="VAM2";if(sig!="VAM1"&&!direct)throw new InvalidDataException("Unknown model format");int count=Integer(r,1,64,"parts");var parts=new ModelPart[count];var names=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);for(int p=0;p<count;p++){string name=Text(r),parent=Text(r);if(name.Length==0||names.Contains(name)||parent.Length>0&&!names.Contains(parent))throw new InvalidDataException("Invalid model hierarchy");float x=Number(r),y=Number(r),z=Number(r);int material=Integer(r,0,2,"material"),vertexCount=Integer(r,3,250000,"vertices"),indexCount=Integer(r,3,1500000,"indices");if(indexCount%3!=0)throw new InvalidDataException("Incomplete triangles");ModelVertex[] vertices=new ModelVertex[vertexCount];int[] indices=new int[indexCount];for(int v=0;v<vertexCount;v++){float x0=Number(r),y0=Number(r),z0=Number(r),nx=Number(r),ny=Number(r),nz=Number(r),u=Number(r),v0=Number(r);int slot=direct?Integer(r,0,15,"material slot"):0;float length=nx*nx+ny*ny+nz*nz;if(length<0.95f||length>1.05f||(direct?Math.Abs(u)>100f||Math.Abs(v0)>100f:u<0f||u>1f||v0<0f||v0>1f))throw new InvalidDataException("Invalid model normals or UVs");vertices[v]=new ModelVertex(x0,y0,z0,nx,ny,nz,u,v0,slot);}for(int i=0;i<indexCount;i++)indices[i]=Integer(r,0,vertexCount-1,"vertex index");parts[p]=new ModelPart(name,parent,x,y,z,material,vertices,indices);names.Add(name);}if(r.BaseStream.ReadByte()!=-1)throw new InvalidDataException("Unexpected trailing model data");return new ModelData(parts,direct);}}catch(EndOfStreamException e){throw new InvalidDataException("Truncated model",e);}}
private static int Integer(BinaryReader reader,int min,int max,string name){int value=reader.ReadInt32();if(value<min||value>max)throw new InvalidDataException("Invalid "+name);return value;}
/// <summary>
/// A name is 0 to 64 ASCII letters, digits or underscores. A short read throws
/// EndOfStreamException, which Read reports as truncation. Every float must be finite and within
/// ±1000.
/// </summary>
private static string Text(BinaryReader reader){int length=Integer(reader,0,64,"name length");byte[] bytes=reader.ReadBytes(length);if(bytes.Length!=length)throw new EndOfStreamException();foreach(byte b in bytes)if((b<48||b>57)&&(b<65||b>90)&&(b<97||b>122)&&b!=95)throw new InvalidDataException("Invalid model name");return Encoding.ASCII.GetString(bytes);}private static float Number(BinaryReader reader){float value=reader.ReadSingle();if(!Rules.Finite(value)||Math.Abs(value)>1000f)throw new InvalidDataException("Invalid model number");return value;}}}
