using System;
using UnityEngine;

namespace MoonThemedGame.Repair
{
	// Dust and contact sparks as the claw closes on a robot and lifts it free.
	[DefaultExecutionOrder(100), DisallowMultipleComponent]
	public sealed class CraneGrabFx:MonoBehaviour
	{
		ParticleSystem dust,sparks;
		Transform grip;
		Vector3 previousGrip;
		float started,nextPuff,wind,scale=1;
		bool watching;
		System.Random random;
		public int GrabBursts{get;private set;}
		public int LiftPuffs{get;private set;}
		/// <summary>
		/// Seeded from the instance ID on first use, so each component draws its own repeatable
		/// sequence from a up to b.
		/// </summary>
		float Range(float a,float b){ if(random==null) random=new System.Random(GetInstanceID()); return a+(b-a)*(float)random.NextDouble(); }
		Vector3 Scatter()=>new Vector3(Range(-1f,1f),Range(-1f,1f),Range(-1f,1f));
		// Particle systems are built the first time a robot is gripped, so a scene
		// without the claw never has to construct them.
		void EnsureParticles()
		{
			var material=RepairFeedbackFx.DustMaterial;
			if(!material)return;
			if(!dust){dust=Weather.WeatherImpactFx.MakeParticles(transform,"Crane / grasp dust and updraft",material,2f,0.2f,128,false);dust.gameObject.layer=gameObject.layer;var velocity=dust.velocityOverLifetime;velocity.enabled=true;velocity.space=ParticleSystemSimulationSpace.World;velocity.y=0;}
			if(!sparks){sparks=Weather.WeatherImpactFx.MakeParticles(transform,"Crane / contact sparks",material,0.25f,0.02f,16,false);sparks.gameObject.layer=gameObject.layer;var main=sparks.main;main.gravityModifier=0.18f;var size=sparks.sizeOverLifetime;size.enabled=false;var render=sparks.GetComponent<ParticleSystemRenderer>();render.renderMode=ParticleSystemRenderMode.Mesh;render.mesh=RepairFeedbackFx.FlakeMesh;}
		}
		public void Grasp(Transform claw,RepairRobotTarget robot)
		{
			if(!claw||!robot)return;
			EnsureParticles();
			if(!dust||!sparks)return;
			var bounds=new Bounds(robot.transform.position,Vector3.zero);bool any=false;
			// Disabled parts and interaction helpers are skipped. With none left, the bounds stay
			// zero-sized at the robot's origin and scale drops to its 0.3 floor.
			foreach(var part in robot.GetComponentsInChildren<MeshRenderer>())if(part.enabled&&!part.name.StartsWith("Interaction /")){if(!any){bounds=part.bounds;any=true;}else bounds.Encapsulate(part.bounds);}
			// Scale is half the bounds diagonal: a 2×1×2 robot has a diagonal of 3, so scale 1.5.
			// Each grasp restarts the lift clock and puff timer.
			scale=Mathf.Max(0.3f,bounds.size.magnitude*0.5f);grip=claw;previousGrip=claw.position;started=Time.time;liftStarted=-1;nextPuff=0;watching=true;
			GrabBursts++;
			var top=Vector3.Lerp(claw.position,new Vector3(bounds.center.x,bounds.max.y,bounds.center.z),0.5f);
			// Dust knocked off the robot's hull as the claw closes on it.
			Cloud(top,30,Vector3.up*(scale*0.22f));
			if(!sparks.isPlaying)sparks.Play();
			for(int i=0;i<3;i++)sparks.Emit(new ParticleSystem.EmitParams{position=top+Scatter()*(scale*0.015f),velocity=(Vector3.up*0.6f+Scatter())*Range(.3f,.7f)*scale,startSize=Range(.007f,.015f)*scale,startLifetime=Range(.14f,.3f),startColor=new Color(2f,1.6f,.95f,1)},1);
		}
		void Cloud(Vector3 point,int count,Vector3 velocity)
		{
			if(!dust)return;
			if(!dust.isPlaying)dust.Play();
			for(int i=0;i<count;i++)dust.Emit(new ParticleSystem.EmitParams{position=point+Scatter()*(scale*0.075f),velocity=velocity+Scatter()*(scale*0.18f),startSize=Range(.08f,.17f)*scale,startLifetime=Range(1.2f,2.4f),startColor=new Color(.46f,.43f,.37f,.5f)},1);
		}
		// The hook has to outpace the rest of the motor for long enough to take the
		// load off the floor. Small re-tightenings of the same relatch produce no
		// dust; a genuine pull-up does, and it stops as soon as the robot is clear.
		float liftStarted=-1;
		public void StopLift(){watching=false;grip=null;}
		void LateUpdate()
		{
			float target=0;
			if(watching&&grip&&Time.deltaTime>0)
			{
				// Only upward speed counts, capped at twice the scale per second; lowering the
				// claw reads as zero.
				float upward=Mathf.Clamp((grip.position.y-previousGrip.y)/Time.deltaTime,0,scale*2);
				previousGrip=grip.position;
				if(upward>scale*0.025f)
				{
					// Once set, the lift clock is not cleared when the motion pauses, so the 2.4 s
					// cutoff counts from the first upward frame.
					if(liftStarted<0)liftStarted=Time.time;
					// At scale 1 and 0.5 units/s upward, the target is 0.3 + 0.12 = 0.42, never
					// above 0.8.
					target=Mathf.Min(scale*0.8f,upward*0.6f+scale*0.12f);
					// At most one puff every 0.08 s during the first 1.8 s, about 23 puffs of two
					// particles.
					if(Time.time-liftStarted<1.8f&&Time.time>=nextPuff)
					{
						nextPuff=Time.time+0.08f;
						Cloud(grip.position-Vector3.up*(scale*0.07f),2,Vector3.up*(upward*0.3f+scale*0.12f));
						LiftPuffs++;
					}
				}
				// Six seconds is longer than any lift: the claw has either let go or
				// is holding a weight it cannot lift.
				if(Time.time-started>6||(liftStarted>=0&&Time.time-liftStarted>2.4f))StopLift();
			}
			// Eased at twice the scale per second, so the updraft fades after the watch ends
			// instead of snapping to zero.
			wind=Mathf.MoveTowards(wind,target,Time.deltaTime*scale*2);
			if(dust){var velocity=dust.velocityOverLifetime;velocity.y=wind;}
		}
		void OnDisable(){StopLift();wind=0;if(dust)dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(sparks)sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}
	}
}
