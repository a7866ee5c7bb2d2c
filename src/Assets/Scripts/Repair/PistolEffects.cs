using System.Collections.Generic;
using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Repair
{
	// Immediate, short-lived weapon feedback: a muzzle flash with light and a small
	// pale puff of smoke, a spent casing thrown from the action, and a scorch mark
	// plus a poof of dust where the shot lands.
	static class PistolEffects
	{
		public static void Shot(Vector3 muzzle, Quaternion rotation, float scale, Material fx, Material brass)
		{
			var flash=Particles("Pistol / muzzle flash",muzzle,rotation,fx,0.035f,0.07f*scale,new Color(1f,.65f,.18f),0);
			flash.Emit(3);
			Object.Destroy(flash.gameObject,0.12f);
			// The light sits on the flash object and is destroyed with it after 0.12 s.
			var light=flash.gameObject.AddComponent<Light>();
			light.color=new Color(1f,.65f,.25f);light.intensity=22;light.range=3*scale;
			var smoke=Particles("Pistol / muzzle smoke",muzzle,rotation,fx,0.45f,0.04f*scale,new Color(.7f,.72f,.7f,.24f),0.18f*scale);
			var expand=smoke.sizeOverLifetime;expand.enabled=true;expand.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.5f,1,4));
			smoke.Emit(5);
			Object.Destroy(smoke.gameObject,0.8f);
			// Spent cartridge case, flung to the right, up and slightly back.
			var brassCase=GameObject.CreatePrimitive(PrimitiveType.Cylinder);
			brassCase.name="Pistol / spent casing";
			brassCase.transform.SetPositionAndRotation(muzzle+rotation*new Vector3(0.025f,0,-0.09f)*scale,rotation*Quaternion.Euler(0,0,90));
			// The cylinder primitive is 2 units tall and 1 wide, so at scale 1 the casing is 0.02
			// long and 0.008 across.
			brassCase.transform.localScale=new Vector3(0.008f,0.01f,0.008f)*scale;
			if(brass)brassCase.GetComponent<Renderer>().sharedMaterial=brass;
			var body=brassCase.AddComponent<Rigidbody>();
			// Continuous detection keeps the tiny, fast casing from passing through the floor.
			body.mass=0.008f;body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
			body.linearVelocity=rotation*new Vector3(Random.Range(1.2f,2),Random.Range(0.5f,1),Random.Range(-0.5f,0))*scale;
			body.angularVelocity=Random.insideUnitSphere*22;
			Object.Destroy(brassCase,4);
		}
		static readonly Queue<GameObject> marks=new Queue<GameObject>();
		public static void Impact(RaycastHit hit,float scale,Material fx,Material markMaterial,Vector3 incoming=default)
		{
			// Any one of physics material name, collider name or surface kind is enough to count
			// as metal.
			bool metal=hit.collider.sharedMaterial&&hit.collider.sharedMaterial.name.ToLowerInvariant().Contains("metal");
			var name=hit.collider.name.ToLowerInvariant();metal|=name.Contains("fence")||name.Contains("cargo")||name.Contains("robot")||name.Contains("metal");
			var surface=RoverSurfaceAudio.Kind(hit);
			metal|=surface==Sound.MetalRide;
			bool concrete=surface==Sound.ConcreteRide;
			// The ricochet fans out along the reflection of the bullet, and tilts
			// onto the surface as the shot gets flatter, so a glancing round throws
			// up a low scatter of dust down the wall instead of a head-on burst.
			float glancing=incoming.sqrMagnitude>0?1-Mathf.Abs(Vector3.Dot(incoming.normalized,hit.normal)):0;
			var ricochet=(hit.normal*(1-glancing*0.65f)+Vector3.ProjectOnPlane(incoming.normalized,hit.normal)*glancing).normalized;
			Rendering.ImmersionFx.Burst(hit.transform,hit.point+hit.normal*0.008f*scale,ricochet,scale,metal?4:12,false,false,concrete);
			if(metal)Rendering.ImmersionFx.Burst(hit.transform,hit.point+hit.normal*.008f*scale,ricochet,scale,5,false,true,false);
			var mark=GameObject.CreatePrimitive(PrimitiveType.Quad);
			mark.name="Pistol / bullet impact";mark.layer=hit.collider.gameObject.layer;
			// Without a collider the decal cannot catch later shots or physics contacts.
			Object.Destroy(mark.GetComponent<Collider>());
			mark.transform.SetPositionAndRotation(hit.point+hit.normal*0.002f*scale,Quaternion.LookRotation(hit.normal)*Quaternion.Euler(0,0,Random.Range(0,360)));
			mark.transform.localScale=Vector3.one*(0.025f*scale);
			// Attach the decal to what it landed on, so a moving robot carries its
			// scorch marks rather than leaving them floating where it stood.
			mark.transform.SetParent(hit.collider.transform,true);
			var markRenderer=mark.GetComponent<Renderer>();
			if(markMaterial)markRenderer.sharedMaterial=markMaterial;markRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;markRenderer.receiveShadows=false;
			marks.Enqueue(mark);
			// Caps live marks at 48, oldest first. Marks already gone after 35 s stay queued until
			// pushed out, hence the check.
			while(marks.Count>48){var old=marks.Dequeue();if(old)Object.Destroy(old);}
			Object.Destroy(mark,35);
		}
		static ParticleSystem Particles(string name,Vector3 position,Quaternion rotation,Material material,float lifetime,float size,Color color,float speed)
		{
			var part=new GameObject(name);part.transform.SetPositionAndRotation(position,rotation);
			// Stopped first because Unity will not change the duration of a playing system; it is
			// restarted below.
			var particles=part.AddComponent<ParticleSystem>();particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
			var main=particles.main;main.loop=false;main.duration=0.05f;main.startLifetime=new ParticleSystem.MinMaxCurve(lifetime*0.65f,lifetime);
			main.startSize=new ParticleSystem.MinMaxCurve(size*0.7f,size*1.3f);main.startSpeed=new ParticleSystem.MinMaxCurve(speed*0.5f,speed);main.startColor=color;
			main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=32;main.playOnAwake=false;
			// Only the explicit Emit calls produce particles.
			var emission=particles.emission;emission.enabled=false;
			// Emit out of the muzzle in a cone.
			var shape=particles.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=35;shape.radius=size*0.2f;
			var fade=particles.colorOverLifetime;fade.enabled=true;
			var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)});
			fade.color=gradient;
			var rendering=part.GetComponent<ParticleSystemRenderer>();if(material)rendering.sharedMaterial=material;rendering.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;rendering.receiveShadows=false;
			particles.Play();
			return particles;
		}
		/// <summary>
		/// Clears the static queue when play mode starts without a domain reload.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]static void Reset(){marks.Clear();}
	}
}
